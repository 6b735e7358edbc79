/*
 * A stored person, whose ID the database assigns on insert, plus a name.
 */
namespace DaktylDB.Database
{
    public class Person
    {
        public long ID;
        public string name;

        public override string ToString()
        {
            return "ID=" + ID + "; name=" + name;
        }
    }
}
