/*
 * Runs the console menu loop: it reads a numbered choice, dispatches to the matching
 * ProgramBaseFunctions action, and waits for a key before showing the menu again. The search and
 * benchmark choices open a second numbered menu. DaktylDBExceptionBase errors from an action are
 * printed and the loop goes on. Choosing 0 in the main menu returns at once, and Esc at the key
 * prompt ends the loop.
 */
using System;
using DaktylDB.Database;
using DaktylDB.Exceptions;

namespace DaktylDB.UserInterface
{
    /// <summary>
    /// Defines an user interface interaction for parameters reading and result output printing
    /// </summary>
    public class UserInterface
    {
        /// <summary>
        /// Exceptions that do not derive from DaktylDBExceptionBase are not caught in this method
        /// and leave it.
        /// </summary>
        public void run()
        {
            ConsoleKeyInfo keyInfo;
            do
            {
                // Starting at -1 makes the menu appear at least once in every round.
                int action = -1;


                // Numbers outside 0 to 8 show the menu again without a message; only input that is
                // not an integer prints the error text.
                while (action < 0 || action > 8)
                {
                    Console.WriteLine("Select action that you want to do:");
                    Console.WriteLine("1 - Insert new entry");
                    Console.WriteLine("2 - Search for an entry");
                    Console.WriteLine("3 - Update an entry");
                    Console.WriteLine("4 - Delete entry by ID");
                    Console.WriteLine("5 - Automatic insert (for testing)");
                    Console.WriteLine("6 - 1:1 comparison by FPcode (for testing)");
                    Console.WriteLine("7 - 1:1 comparison by NBIS (for testing)");
                    Console.WriteLine("8 - Database index bulk tests");

                    Console.WriteLine("0 - Nothing (close program)");
                    Console.WriteLine("------------------------------------");
                    bool inputOk = Int32.TryParse(Console.ReadLine(), out action);
                    if (!inputOk)
                    {
                        Console.WriteLine("Given input is not valid!");
                        Console.WriteLine();
                        // TryParse sets action to 0 when it fails, and 0 means close the program.
                        // Resetting it to -1 asks again instead of quitting on bad input.
                        action = -1;
                    }
                }


                try
                {
                    // searchBy is shared by the search and benchmark submenus and starts at -1
                    // each round, so whichever submenu is chosen is always shown.
                    int searchBy = -1;
                    switch (action)
                    {
                        case 1:
                            ProgramBaseFunctions.insert();
                            break;
                        case 2:
                            // The valid range is 0 to 3. Choosing 0 reaches the default case and
                            // goes back to the key prompt without searching.
                            while (searchBy < 0 || searchBy > 3)
                            {
                                Console.WriteLine("By which attribute?");
                                Console.WriteLine("1 - Person ID");
                                Console.WriteLine("2 - Person name");
                                Console.WriteLine("3 - Fingerprint image");
                                Console.WriteLine("0 - back");
                                Console.WriteLine("------------------------------------");
                                bool inputOk = Int32.TryParse(Console.ReadLine(), out searchBy);
                                if (!inputOk)
                                {
                                    Console.WriteLine("Given input is not valid!");
                                    Console.WriteLine();
                                    // Reset for the same reason as in the main menu: a failed
                                    // parse leaves 0, which would mean back.
                                    searchBy = -1;
                                }
                            }

                            switch (searchBy)
                            {
                                case 1:
                                    ProgramBaseFunctions.searchByID();
                                    break;
                                case 2:
                                    ProgramBaseFunctions.searchByName();
                                    break;
                                case 3:
                                    ProgramBaseFunctions.searchByFingerprint();
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case 3:
                            ProgramBaseFunctions.update();
                            break;
                        case 4:
                            ProgramBaseFunctions.delete();
                            break;
                        case 5:
                            ProgramBaseFunctions.insertAuto();
                            break;
                        case 6:
                            ProgramBaseFunctions.oneToOneCompare();
                            break;
                        case 7:                                                        
                            ProgramBaseFunctions.oneToOneNBISCompare();
                            break;
                        case 8:
                            // This submenu accepts 0 to 4, and 0 again returns to the key prompt
                            // without running a benchmark.
                            while (searchBy < 0 || searchBy > 4)
                            {
                                Console.WriteLine("What you want to test?");
                                Console.WriteLine("1 - Insert speed");
                                Console.WriteLine("2 - Search speed");
                                Console.WriteLine("3 - Search quality");
                                Console.WriteLine("4 - Remove speed");
                                Console.WriteLine("0 - back");
                                Console.WriteLine("------------------------------------");
                                bool inputOk = Int32.TryParse(Console.ReadLine(), out searchBy);
                                if (!inputOk)
                                {
                                    Console.WriteLine("Given input is not valid!");
                                    Console.WriteLine();
                                    searchBy = -1;
                                }
                            }

                            switch (searchBy)
                            {
                                case 1:
                                    ProgramBaseFunctions.indexInsertBench();
                                    break;
                                case 2:
                                    ProgramBaseFunctions.indexSearchBench();
                                    break;
                                case 3:
                                    ProgramBaseFunctions.indexSearchQBench();
                                    break;
                                case 4:
                                    ProgramBaseFunctions.indexRemoveBench();
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case 0:
                            // Returning here skips the key prompt and ends the loop directly.
                            return;
                        default:
                            break;
                    }
                }
                catch (DaktylDBExceptionBase ex)
                {
                    // Only the message is printed, and the loop continues to the key prompt, so a
                    // failed action does not end the session.
                    Console.WriteLine();
                    Console.WriteLine(ex.Message);
                }


                Console.WriteLine();
                Console.WriteLine("Press any key to continue (Esc to close the program)");
                // Any key other than Esc starts another round with a fresh menu.
                keyInfo = Console.ReadKey();
            } while (keyInfo.Key != ConsoleKey.Escape);
        }

        
    }
}
