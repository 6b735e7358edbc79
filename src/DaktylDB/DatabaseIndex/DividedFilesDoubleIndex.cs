/*
 * Keeps a disk-backed index that maps byte keys to lists of long IDs, with one memory-mapped file
 * per element position of a code's codeArrayMapped. add, remove and search walk that array, and
 * element i goes to part i with the byte at that element as its key; each step can run as a task
 * on a Pool. Each part file holds a header of two longs (positions block length in bytes, entry
 * count), then a positions block of IndexEntryPosition slots, then a block of fixed-size
 * IndexEntry records appended one after another, each holding up to VALUES_COUNT sorted IDs for
 * one key. Slots store entry offsets relative to the start of the entries block, so growing the
 * positions block moves the entries but leaves every slot valid. addValue and removeEntry take the
 * part's lock, and the static constructor creates and maps every part before first use.
 */
using DaktylDB.Utils;
using DaktylDB.Utils.SimpleThreadPool;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace DaktylDB.DatabaseIndex
{
    static class DividedFilesDoubleIndex
    {
        /// <summary>
        /// One part per value type, and part i owns the file whose name ends in i; indexes at or
        /// past this length are skipped by add, remove and search.
        /// </summary>
        static IndexPart[] parts = new IndexPart[Constants.VALUE_TYPES_COUNT];
        static DividedFilesDoubleIndex()
        {
            prepareParts();
        }

        /// <summary>
        /// init opens or creates each file, so an exception here surfaces from the static
        /// constructor as a TypeInitializationException on first use of the class.
        /// </summary>
        static void prepareParts() {
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = new IndexPart();
                parts[i].init(i);
            }
        }

        /// <summary>
        /// Adds ID under key codeArrayMapped[i] in part i for each element i, so one code puts the
        /// same ID into up to parts.Length parts.
        /// </summary>
        public static void add(FPPointsCode code, long ID)
        {
            // An element index past the last part is ignored rather than throwing.
            Action<byte, byte, long> indexFiller = (mappedDir, dirValue,storeVal) => {
                if (mappedDir >= parts.Length)
                {
                    return;
                }
                parts[mappedDir].addValue(dirValue, storeVal);
            };
            using (Pool myPool = new Pool(Constants.THREADS_COUNT))
            {
                for (int i = 0; i < code.codeArrayMapped.Length; i++)
                {
                    if (Constants.USE_MULTITHREAD)
                    {
                        // Copying i into a local declared inside the loop gives each queued lambda
                        // its own index; capturing i itself would share one variable across all
                        // tasks.
                        byte idx = (byte)i;
                        // Only the index and ID are fixed here; the key byte is read from
                        // codeArrayMapped when the task runs.
                        myPool.QueueTask(() => indexFiller(idx, code.codeArrayMapped[idx], ID));
                    }
                    else
                    {
                        indexFiller((byte)i, code.codeArrayMapped[i], ID);
                    }
                }
            }
        }

        /// <summary>
        /// Does the same as add but removes ID from the entries of key codeArrayMapped[i] in part
        /// i, with the same per-element dispatch.
        /// </summary>
        public static void remove(FPPointsCode code, long ID)
        {
            Action<byte, byte, long> indexRemover = (mappedDir, dirValue, storeVal) => {
                if (mappedDir >= parts.Length) {
                    return;
                }
                parts[mappedDir].removeEntry(dirValue, storeVal);
            };
            using (Pool myPool = new Pool(Constants.THREADS_COUNT))
            {
                for (int i = 0; i < code.codeArrayMapped.Length; i++)
                {
                    if (Constants.USE_MULTITHREAD)
                    {
                        byte idx = (byte)i;
                        myPool.QueueTask(() => indexRemover(idx, code.codeArrayMapped[idx], ID));
                    }
                    else
                    {
                        indexRemover((byte)i, code.codeArrayMapped[i], ID);
                    }
                }
            }
        }

        /// <summary>
        /// For each element i, asks part i for entries whose keys fall in the tolerance window
        /// around codeArrayMapped[i], then flattens their stored IDs into one array. An ID held in
        /// several matching entries or parts appears once per occurrence; duplicates are kept.
        /// </summary>
        public static long[] search(FPPointsCode code)
        {
            List<IndexEntry> entries = new List<IndexEntry>(code.codeArrayMapped.Length);

            Func<byte, byte, IndexEntry[]> indexSearch = (mappedDir, dirValue) => {
                return mappedDir < parts.Length? parts[mappedDir].findEntries(dirValue): new IndexEntry[0];
            };

            using (Pool myPool = new Pool(Constants.THREADS_COUNT))
            {
                for (int i = 0; i < code.codeArrayMapped.Length; i++)
                {
                    // Declared inside the loop so each queued task writes its own variable.
                    IndexEntry[] searchResult = null;

                    if (Constants.USE_MULTITHREAD)
                    {
                        byte idx = (byte)i;
                        myPool.QueueTask(() => {
                            searchResult = indexSearch(idx, code.codeArrayMapped[idx]);
                            // Pooled tasks add at the same time, so the shared list is locked.
                            lock (entries)
                            {
                                entries.AddRange(searchResult);
                            }
                        });
                    }
                    else
                    {
                        searchResult = indexSearch((byte)i, code.codeArrayMapped[i]);
                        entries.AddRange(searchResult);
                    }

                }
            }

            // The entry count is just a starting capacity; one entry can contribute up to
            // VALUES_COUNT IDs.
            List<long> result = new List<long>(entries.Count);

            entries.ForEach(entry => {
                for (int i = 0; i < entry.valuesCount; i++)
                {
                    long value = entry.getValue(i);
                    // This return leaves only the lambda for the current entry, so the next entry
                    // is still read. getValue gives -1 outside valuesCount, so a negative value
                    // ends the entry.
                    if (value < 0) return;
                    result.Add(value);
                }
            });

            return result.ToArray();
        }

        /// <summary>
        /// Owns one part file, its map and the view over the positions block. positionsLength and
        /// entriesCount mirror the file header and have to be kept in step with it.
        /// </summary>
        class IndexPart
        {
            private System.IO.FileInfo fileOrig;
            private System.IO.FileStream fileStrm;
            private long filesize;
            private String filename;
            private MemoryMappedFile fileMapped;
            private MemoryMappedViewAccessor positionsView;

            /// <summary>
            /// positionsLength is the positions block size in bytes; entriesCount is how many
            /// entries have been appended, entry n living at entriesBasePosition() + n * entrySize.
            /// </summary>
            long positionsLength;
            long entriesCount;

            private int positionSize = IndexEntryPosition.getSize();
            private int entrySize = IndexEntry.getSize();
            private int longSize = Marshal.SizeOf(typeof(long));
            /// <summary>
            /// Serializes init, addValue and removeEntry on this part; findEntries reads without
            /// it.
            /// </summary>
            private Object locker = new Object();

            /// <summary>
            /// Creates the parts directory under the current working directory if needed, then
            /// opens or creates the file for part i, sizes it and maps it.
            /// </summary>
            public void init(int i) {
                lock (locker) { 
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(Directory.GetCurrentDirectory() + "\\" + Constants.PARTS_DIR);
                    if (!di.Exists)
                    {
                        di.Create();
                    }

                    this.filename = Constants.PARTS_NAME_PREFIX + i + ".index";

                    //Size of header + blocks of postions + blocks of entries
                    this.filesize = (longSize * 2) + (positionSize * Constants.PART_POSITIONS_BLOCK_SIZE) + (entrySize * Constants.PART_POSITIONS_BLOCK_SIZE);

                    this.fileOrig = new FileInfo(di.FullName + "\\" + this.filename);

                    // Tested before Open because OpenOrCreate makes the file exist; only a new
                    // file gets a fresh header and empty slots.
                    bool initContent = !this.fileOrig.Exists;
                    this.fileStrm = this.fileOrig.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    // A file that an earlier run grew keeps its size, so no entries are cut off.
                    this.filesize = Math.Max(this.filesize, this.fileStrm.Length);
                    this.fileStrm.SetLength(filesize);

                    this.loadFile(initContent);
                }
            }

            /// <summary>
            /// Maps the whole file at filesize, then either writes a fresh layout, reads
            /// positionsLength and entriesCount from the header, or, with initSizes false, keeps
            /// the fields as they are. The positions view comes last because its length is
            /// positionsLength. leaveOpen is true, so disposing the map later leaves fileStrm open
            /// for resizing.
            /// </summary>
            void loadFile(bool initContent = false, bool initSizes = true)
            {
                this.fileMapped = MemoryMappedFile.CreateFromFile(this.fileStrm, this.filename, this.filesize, MemoryMappedFileAccess.ReadWrite, new MemoryMappedFileSecurity(), HandleInheritability.Inheritable, true);

                if (initContent)
                {
                    initFileContent();
                }else if (initSizes)
                {
                    using (MemoryMappedViewAccessor accessor = this.fileMapped.CreateViewAccessor(0, longSize * 2, MemoryMappedFileAccess.Read))
                    {
                        this.positionsLength = accessor.ReadInt64(0);
                        this.entriesCount = accessor.ReadInt64(longSize);
                    } 
                }
                //positionsBasePosition: 2 longs
                this.positionsView = fileMapped.CreateViewAccessor(positionsBasePosition(), positionsLength, MemoryMappedFileAccess.ReadWrite);

            }

            /// <summary>
            /// Fills the first positions block with empty slots (entryPosition -1) whose key is the
            /// slot index modulo VALUES_COUNT, so the block reads as rows of VALUES_COUNT slots
            /// where column k belongs to key k. The header gets the block length in bytes and zero
            /// entries.
            /// </summary>
            void initFileContent()
            {
                IndexEntryPosition[] startBlock = new IndexEntryPosition[Constants.PART_POSITIONS_BLOCK_SIZE];

                long posBlockSize = Constants.PART_POSITIONS_BLOCK_SIZE * IndexEntryPosition.getSize();

                for (int i = 0; i < startBlock.Length; i++)
                {
                    startBlock[i] = new IndexEntryPosition((byte)(i % Constants.VALUES_COUNT), -1);
                }

                using (MemoryMappedViewAccessor accessor = this.fileMapped.CreateViewAccessor(0, 2 * longSize + posBlockSize, MemoryMappedFileAccess.Write))
                {
                    //< The allocated file size of block which indexes hash entries >
                    accessor.Write(0, posBlockSize);

                    //< Number of entries >
                    accessor.Write(longSize, (long)0);

                    //< The hash entries block itself. Hash code is index of its position in the block itself. Positions uses size of IndexEntryPosition. >
                    accessor.WriteArray(longSize * 2, startBlock, 0, startBlock.Length);
                }

                this.positionsLength = posBlockSize;
                this.entriesCount = 0;
            }

            /// <summary>
            /// Reads a copy of each entry that the key's slots point to, skipping empty slots.
            /// Changing a returned struct does not change the file until it is written back.
            /// </summary>
            IndexEntry[] getEntries(byte key)
            {
                List<IndexEntry> data = new List<IndexEntry>(3);
                IndexEntryPosition[] posArray = this.getPositions(key);
                
                for (int i = 0; i < posArray.Length; i++)
                {
                    if (posArray[i].entryPosition < 0)
                    {
                        continue;
                    }
                    using (MemoryMappedViewAccessor accessor = this.fileMapped.CreateViewAccessor(entriesBasePosition() + posArray[i].entryPosition, entrySize))
                    {
                        IndexEntry entry;
                        accessor.Read(0, out entry);
                        data.Add(entry);
                        
                    }
                }

                
                return data.ToArray();
            }

            /// <summary>
            /// Walks column key: the first read is at byte key * positionSize, then one row of
            /// VALUES_COUNT slots further on each step. For example, with VALUES_COUNT 4 and key 1
            /// it reads slots 1, 5, 9 and so on. Slots with another key are skipped; the first
            /// empty slot of this key is included and ends the walk, so the result is the filled
            /// chain, possibly followed by one empty slot.
            /// </summary>
            IndexEntryPosition[] getPositions(byte key)
            {
                
                List<IndexEntryPosition> result = new List<IndexEntryPosition>();

                IndexEntryPosition slot;
                
                for (int i = key * positionSize; i < positionsLength; i += Constants.VALUES_COUNT* positionSize)
                {
                    positionsView.Read(i, out slot);
                    if (slot.key == key)
                    {
                        result.Add(slot);
                        if (slot.entryPosition < 0)
                        {
                            break;
                        }
                    }
                }

                return result.ToArray();
            }

            /// <summary>
            /// The header ahead of the positions block is two longs.
            /// </summary>
            long positionsBasePosition()
            {
                return 2 * longSize;
            }

            /// <summary>
            /// Entries start right after the positions block, so this moves whenever
            /// positionsLength grows.
            /// </summary>
            long entriesBasePosition()
            {
                return this.positionsBasePosition() + this.positionsLength;
            }

            /// <summary>
            /// Absolute file offset where the next appended entry would go; createNewEntry works
            /// out the same place as a relative shift.
            /// </summary>
            long nextFreeEntryPosition()
            {
                return this.entriesBasePosition() + this.entriesCount * this.entrySize;
            }

            /// <summary>
            /// Covers three cases: no slot found for the key, an empty first slot in row 0, or an
            /// existing chain. For a chain, the value goes into the first entry with room, and a
            /// new entry and slot are added once the last filled entry is full.
            /// </summary>
            public void addValue(byte key, long value)
            {
                lock (locker) {
                    IndexEntryPosition[] entryPos = getPositions(key);
                    long newEntryPos;

                    if (entryPos.Length < 1)
                    {
                        newEntryPos = createNewEntry(key, value);
                        createNewPosition(key, newEntryPos);
                    }
                    else if (entryPos[0].entryPosition < 0)
                    {
                        // The column's first slot is empty, so the new entry's offset is written
                        // straight into row 0.
                        newEntryPos = createNewEntry(key, value);
                        IndexEntryPosition iep = new IndexEntryPosition(key, newEntryPos);
                        positionsView.Write(key * positionSize, ref iep);
                    }
                    else
                    {
                        IndexEntry entry;
                        bool allFull = false;
                        // The view covers only the entries in use. Reads give copies, so
                        // entry.addValue changes only the copy, and accessor.Write is what stores
                        // it.
                        using (MemoryMappedViewAccessor accessor = fileMapped.CreateViewAccessor(entriesBasePosition(), entriesCount * entrySize, MemoryMappedFileAccess.ReadWrite))
                        {
                            for (int i = 0; i < entryPos.Length; i++)
                            {
                                accessor.Read(entryPos[i].entryPosition, out entry);

                                if (!entry.addValue(value))
                                {
                                    // An entry is full. Only the last filled entry of the chain
                                    // gets a new entry added after it, so earlier full entries
                                    // fall through to the next one. The new entry is made once
                                    // this view is closed, because it may grow the file.
                                    if (i < entryPos.Length - 1 && entryPos[i + 1].entryPosition >= 0)
                                    {
                                        continue;
                                    }
                                    allFull = true;
                                }
                                else
                                {
                                    accessor.Write(entryPos[i].entryPosition, ref entry);
                                }
                                break;
                            }
                        }
                        // Done after the using block so the view is closed before createNewEntry
                        // may remap the file.
                        if (allFull)
                        {
                            newEntryPos = createNewEntry(key, value);
                            createNewPosition(key, newEntryPos);
                        }
                    }
                }
            }

            /// <summary>
            /// Walks column key from row 0 until it reads a slot with a negative entryPosition,
            /// growing the positions block when the next row would pass its end. It then writes key
            /// and entryPos into that slot. Slot keys are not checked, so the first empty slot in
            /// the column is taken.
            /// </summary>
            IndexEntryPosition createNewPosition(byte key, long entryPos)
            {
                long ep = 0;
                int shift = 0;
                long pos = 0;
                IndexEntryPosition slot = new IndexEntryPosition();
                // ep starts at 0 so the loop reads at least one slot.
                while (ep >= 0)
                {
                    pos = (key + shift * Constants.VALUES_COUNT) * positionSize;

                    // After expansion the view is recreated over the larger block, so the read
                    // below stays in range.
                    if (pos + positionSize > positionsLength)
                    {
                        expandPositionsBlock();
                    }

                    positionsView.Read(pos, out slot);

                    ep = slot.entryPosition;
                    shift++;

                }
                slot.key = key;
                slot.entryPosition = entryPos;
                positionsView.Write(pos, ref slot);

                return slot;
            }

            /// <summary>
            /// Appends an entry holding storeVal at index entriesCount, raises the count and writes
            /// it to the header. Returns the offset relative to the entries block, which is what
            /// slots store; with entrySize 24 and entriesCount 3 it returns 72 and the count
            /// becomes 4.
            /// </summary>
            long createNewEntry(byte key, long storeVal)
            {
                long entryShift = entriesCount * entrySize;
                entriesCount++;

                IndexEntry entry = new IndexEntry(key);
                entry.addValue(storeVal);

                try
                {
                    // If the entry would end past the mapped file, CreateViewAccessor throws
                    // ArgumentException; the file is then grown and the write tried once more.
                    using (MemoryMappedViewAccessor accessor = fileMapped.CreateViewAccessor(entriesBasePosition() + entryShift, entrySize, MemoryMappedFileAccess.Write))
                    {
                        accessor.Write(0, ref entry);
                    }
                }
                catch (ArgumentException)
                {
                    expandEntriesBlock();
                    using (MemoryMappedViewAccessor accessor = fileMapped.CreateViewAccessor(entriesBasePosition() + entryShift, entrySize, MemoryMappedFileAccess.Write))
                    {
                        accessor.Write(0, ref entry);
                    }
                }

                //general header
                using (MemoryMappedViewAccessor accessor = fileMapped.CreateViewAccessor(longSize, longSize, MemoryMappedFileAccess.Write))
                {
                    //< Number of entries >
                    accessor.Write(0, entriesCount);
                }

                return entryShift;
            }

            /// <summary>
            /// Grows the positions block by PART_POSITIONS_BLOCK_SIZE slots by rewriting the file.
            /// The map is closed, the whole file is copied to a sibling "_tmp" file, and that copy
            /// is written back with new empty slots inserted at the old end of the positions block.
            /// Entries move back by shiftSz bytes, but their relative offsets still hold because
            /// the entries base moves with them.
            /// </summary>
            void expandPositionsBlock()
            {
                positionsView.Flush();
                positionsView.Dispose();
                fileMapped.SafeMemoryMappedFileHandle.Close();
                fileMapped.Dispose();

                FileInfo tmpFile = new FileInfo(fileOrig.DirectoryName + '\\' + fileOrig.Name + "_tmp");

                using (FileStream fileCopyStrm = tmpFile.Open(FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fileStrm.Seek(0, SeekOrigin.Begin);
                    fileStrm.CopyTo(fileCopyStrm, Constants.COPY_BUFFER_SIZE);
                }

                // The growth equals the positions part of the size that init starts with.
                int shiftSz = positionSize * Constants.PART_POSITIONS_BLOCK_SIZE;
                this.filesize += shiftSz;
                long newPositionsLength = positionsLength + shiftSz;

                byte[] newCell = new byte[shiftSz];
                IndexEntryPosition entryPosition = new IndexEntryPosition(0, -1);
                // Fills newCell with empty slots whose keys count up from 0, the byte key wrapping
                // after 255.
                for (int i = 0; i < newCell.Length - positionSize + 1; i += positionSize)
                {
                    Array.Copy(entryPosition.toByteArray(), 0, newCell, i, positionSize);
                    entryPosition.key++;
                }

                using (FileStream fileSrc = tmpFile.Open(FileMode.Open, FileAccess.Read))
                {
                    FileStream fileDst = this.fileStrm;
                    fileDst.SetLength(filesize);
                    fileDst.Seek(0, SeekOrigin.Begin);

                    byte[] copyBuffer = new byte[Constants.COPY_BUFFER_SIZE];
                    int numBytesRead;
                    int totalRead = 0;
                    bool found = false;
                    // The insert point still uses the old positionsLength, which is updated only
                    // after the copy. The comparison below catches an offset too large to survive
                    // the cast to int.
                    int pos = (int)this.entriesBasePosition();

                    if (pos < entriesBasePosition())
                    {
                        throw new InvalidDataException("Too much entries in current file (" + fileOrig.Name + ")");
                    }

                    // Chunks before the insert point are copied whole, the chunk that contains it
                    // is split around newCell, and later chunks are copied whole.
                    while ((numBytesRead = fileSrc.Read(copyBuffer, 0, Constants.COPY_BUFFER_SIZE)) > 0)
                    {
                        totalRead += numBytesRead;
                        if (!found && totalRead >= pos)
                        {
                            // rest counts the bytes of this chunk that come before the insert
                            // point; with a 4096-byte buffer and pos 5000, the second read gives
                            // totalRead 8192 and rest 5000 - 4096 = 904.
                            int rest = (pos) - (totalRead - numBytesRead);
                            if (rest > 0)
                            {
                                found = true;

                                fileDst.Write(copyBuffer, 0, rest);
                                fileDst.Write(newCell, 0, shiftSz);
                                fileDst.Write(copyBuffer, rest, numBytesRead - rest);
                            }
                        }
                        else
                        {
                            fileDst.Write(copyBuffer, 0, numBytesRead);
                        }
                    }
                }

                tmpFile.Delete();
                // After the copy the stream is the old length plus shiftSz.
                this.filesize = this.fileStrm.Length;

                // Set before loadFile, which sizes the positions view from it. initSizes is false
                // so the old header value is not read back, and the header is updated right after.
                this.positionsLength = newPositionsLength;
                this.loadFile(false, false);

                using (MemoryMappedViewAccessor accessor = fileMapped.CreateViewAccessor(0, longSize, MemoryMappedFileAccess.Write))
                {
                    accessor.Write(0, positionsLength);
                }
            }

            /// <summary>
            /// Entries sit at the end of the file, so extending it by PART_POSITIONS_BLOCK_SIZE
            /// entries moves no data. The file is then remapped, and positionsLength and
            /// entriesCount are reloaded from the header.
            /// </summary>
            void expandEntriesBlock()
            {
                positionsView.Flush();
                positionsView.Dispose();
                fileMapped.Dispose();

                this.filesize += this.entrySize * Constants.PART_POSITIONS_BLOCK_SIZE;
                fileStrm.SetLength(filesize);
                this.loadFile(false, true);
            }

            /// <summary>
            /// Collects entries for every key in the half-open range from key minus TOLERANCE_DOWN
            /// up to, but not including, key plus TOLERANCE_UP, clamped to 0 and VALUES_COUNT. A
            /// negative tolerance removes the limit on that side. With key 10, down 2 and up 3 it
            /// reads keys 8 to 12. Keys below INDEX_SEARCH_VALUE_MIN give nothing.
            /// </summary>
            public IndexEntry[] findEntries(byte key)
            {
                if (key < Constants.INDEX_SEARCH_VALUE_MIN)
                {
                    return new IndexEntry[0];
                }
                
                List<IndexEntry> entries = new List<IndexEntry>();

                int start = Constants.INDEX_SEARCH_VALUE_TOLERANCE_DOWN < 0 ? 0 : Math.Max(key - Constants.INDEX_SEARCH_VALUE_TOLERANCE_DOWN, 0);
                int stop = Constants.INDEX_SEARCH_VALUE_TOLERANCE_UP < 0 ? Constants.VALUES_COUNT : Math.Min(Constants.VALUES_COUNT, key + Constants.INDEX_SEARCH_VALUE_TOLERANCE_UP);

                for (int i = start; i < stop; i++)
                {
                    entries.AddRange(getEntries((byte)i));
                }

                return entries.ToArray();
            }

            /// <summary>
            /// Removes value from each entry in the key's chain that holds it and writes back only
            /// the entries that changed. Entries and slots stay in place even when empty, and
            /// addValue can later fill them again.
            /// </summary>
            public void removeEntry(byte key, long value)
            {
                lock (locker)
                {
                    IndexEntry[] entries = getEntries(key);
                    IndexEntryPosition[] positions = getPositions(key);

                    if (entries.Length < 1)
                    {
                        return;
                    }

                    // Drops the trailing empty slot from getPositions so entries[i] pairs with
                    // positions[i].
                    if (positions[positions.Length - 1].entryPosition < 0)
                    {
                        positions = positions.Take<IndexEntryPosition>(positions.Length - 1).ToArray();
                    }

                    // The pairing should hold because getEntries skips only empty slots; any
                    // mismatch throws InvalidOperationException.
                    if (entries.Length != positions.Length)
                    {
                        throw new InvalidOperationException("Chybna struktura indexu!");
                    }

                    List<int> entriesToWrite = new List<int>(entries.Length);

                    for (int i = 0; i < entries.Length; i++)
                    {
                        bool changed = entries[i].removeValue(value);
                        if (changed)
                        {
                            entriesToWrite.Add(i);
                        }
                    }

                    
                    using (MemoryMappedViewAccessor accessor = fileMapped.CreateViewAccessor(entriesBasePosition(), entriesCount * entrySize, MemoryMappedFileAccess.Write))
                    {
                        entriesToWrite.ForEach(i =>
                        {
                            IndexEntry entry = entries[i];
                            accessor.Write(positions[i].entryPosition, ref entry);
                        });
                    }
                }
                
            }
        }

        //for structures
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Ansi)]
        unsafe struct IndexEntry
        {
            /// <summary>
            /// The struct is read and written raw in the file: key byte at 0, valuesCount at 4,
            /// values from 8, matching getSize. Changing an offset or VALUES_COUNT changes the file
            /// format, so existing files would then be read wrong.
            /// </summary>
            [FieldOffset(0)]
            public byte key;

            [FieldOffset(sizeof(int))]
            public int valuesCount;

            [FieldOffset(8), MarshalAs(UnmanagedType.ByValArray, SizeConst = Constants.VALUES_COUNT)]
            public fixed long values[Constants.VALUES_COUNT];

            public IndexEntry(byte k)
            {
                this.key = k;
                this.valuesCount = 0;
            }

            /// <summary>
            /// Returns false when full, which lets addValue try the next entry. Otherwise it
            /// appends the value and re-sorts the filled part ascending, the order removeValue's
            /// binary search needs. Duplicates are allowed.
            /// </summary>
            public unsafe bool addValue(long value)
            {
                if (valuesCount >= Constants.VALUES_COUNT) return false;

                fixed (long* p = this.values)
                {
                    *(p + (valuesCount++)) = value;
                    long[] arr = new long[valuesCount];
                    IntPtr ptr = (IntPtr)p;
                    Marshal.Copy(ptr, arr, 0, valuesCount);
                    Array.Sort(arr);
                    Marshal.Copy(arr, 0, ptr, arr.Length);
                }
                return true;
            }

            /// <summary>
            /// Two ints for the key and count, then the values; with VALUES_COUNT 4 this gives 8 +
            /// 32 = 40 bytes.
            /// </summary>
            public static int getSize()
            {
                return sizeof(int) * 2 + Marshal.SizeOf(typeof(long)) * Constants.VALUES_COUNT;
            }

            /// <summary>
            /// Binary-searches the sorted filled part and removes one occurrence of value. Later
            /// values each move one place toward the front and the freed last slot is set to 0;
            /// removing 7 from [3, 7, 9] leaves [3, 9, 0] with valuesCount 2.
            /// </summary>
            public unsafe bool removeValue(long value)
            {
                if (valuesCount <= 0) return false;

                
                fixed (long* p = this.values)
                {
                    int l = 0, r = valuesCount-1;
                    int m = 0;
                    bool found = false;

                    //search index m
                    while (l <= r)
                    {
                        m = (l + r)/2;
                        if (value == *(p + m))
                        {
                            found = true;
                            break;
                        }
                        else if (value < *(p + m))
                        {
                            r = m - 1;
                        }
                        else
                        {
                            l = m + 1;
                        }
                    }

                    if (!found)
                    {
                        return false;
                    }

                    //Remove value on m and shift others to right
                    for (int i = m; i < valuesCount - 1; i++)
                    {
                        *(p + i) = *(p + i + 1);
                    }
                    *(p + valuesCount - 1) = 0;
                    valuesCount--;
                }
                
                return true;
            }

            /// <summary>
            /// Returns -1 for any index outside 0 to valuesCount - 1.
            /// </summary>
            public unsafe long getValue(int i)
            {
                long result = -1;

                fixed (long* p = this.values)
                {
                    if (i >= 0 && i < valuesCount)
                    {
                        result = *(p + i);
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// A slot has the key byte at 0 and the entry offset, relative to the entries block, at 4;
        /// -1 marks an empty slot. Its size comes from Marshal.SizeOf, padding included, so raw
        /// byte copies and view reads use the same stride.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Ansi)]
        struct IndexEntryPosition
        {
            [FieldOffset(0)]
            public byte key;

            [FieldOffset(sizeof(int))]
            public long entryPosition;

            public IndexEntryPosition(byte k, long ep)
            {
                this.key = k;
                this.entryPosition = ep;
            }

            public static int getSize()
            {
                return Marshal.SizeOf(typeof(IndexEntryPosition));
            }

            /// <summary>
            /// Marshals the struct through an unmanaged buffer to get its raw bytes, which
            /// expandPositionsBlock uses to build empty slots for the streamed copy.
            /// </summary>
            internal byte[] toByteArray()
            {
                int rawsize = getSize();
                byte[] rawdata = new byte[rawsize];

                IntPtr handle = Marshal.AllocHGlobal(rawsize);
                Marshal.StructureToPtr(this, handle, true);
                Marshal.Copy(handle, rawdata, 0, rawsize);
                Marshal.FreeHGlobal(handle);

                return rawdata;
            }
        }
    }
}
