/*
 * Writes one raw image file to one or more physical drives in parallel. WriteImage opens the
 * source file and every target drive exclusively, then opens each drive's volume, locks it and
 * dismounts it if mounted. It then loops over 512 KiB chunks: pad the chunk to whole sectors,
 * start an asynchronous write to each drive that still has room, read the next chunk into a second
 * buffer meanwhile, wait for all writes, report progress and swap buffers. Failures surface as
 * ImageException; WriteImageAsync runs the same work on a new thread and turns that exception into
 * ErrorOccurred, while Cancel sets a flag checked once per chunk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32.SafeHandles;

using SyveBex.UsbDuplicator.Native;
using SyveBex.UsbDuplicator.Utilities;

namespace SyveBex.UsbDuplicator.ImageWriter
{
    /// <summary>
    /// The cancel flag is shared by every run on this instance, and both WriteImageAsync and
    /// WriteImage reset it to false when they start.
    /// </summary>
    internal sealed class ImageWriter
    {
        /// <summary>
        /// 512 KiB, which is 1024 sectors of 512 bytes, so a chunk rounded up to a sector boundary
        /// never grows past the buffer; it is also the FileStream buffer size.
        /// </summary>
        private const int ChunkLength = 524288;
        /// <summary>
        /// Every write to a drive is rounded up to a multiple of this many bytes.
        /// </summary>
        private const long SectorSize = 512;

        private readonly string imagePath;
        private volatile bool cancel; // volatile because it will be set in another thread.

        /// <summary>
        /// Raised on the thread running WriteImage after each chunk except the last has reached all
        /// drives, and once more at the end.
        /// </summary>
        internal event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        
        /// <summary>
        /// Raised only by WriteImageAsync and only for an ImageException; a direct call to
        /// WriteImage throws instead.
        /// </summary>
        internal event EventHandler<ErrorEventArgs> ErrorOccurred;
        
        /// <summary>
        /// Raised only when WriteImage finishes without throwing, after the drive, volume and
        /// source handles are closed.
        /// </summary>
        internal event EventHandler Completed;

        internal string ImagePath
        {
            get { Contract.Ensures(!String.IsNullOrEmpty(Contract.Result<string>()), "!string.IsNullOrEmpty(Contract.Result<string>())"); return this.imagePath; }
        }

        /// <summary>
        /// The path is only stored here; the file is not opened until WriteImage runs.
        /// </summary>
        internal ImageWriter(string imagePath)
        {
            Contract.Requires(!String.IsNullOrEmpty(imagePath), "!string.IsNullOrEmpty(imagePath)");

            this.imagePath = imagePath;
        }

        /// <summary>
        /// Returns at once; the write runs on a new foreground thread, so every event handler runs
        /// on that thread and not on the caller's.
        /// </summary>
        internal void WriteImageAsync(params RemovableMediaDevice[] devices)
        {
            Contract.Requires(devices != null, "devices != null");
            Contract.Requires(devices.Length > 0, "devices.Length > 0");

            this.cancel = false;
            Thread thread = new Thread(() =>
            {
                try
                {
                    this.WriteImage(devices);
                }
                catch (ImageException e)
                {
                    this.OnErrorOccurred(new ErrorEventArgs(e));
                }
            });

            thread.Start();
        }

        /// <summary>
        /// Runs the whole write on the calling thread and blocks until it ends; failure or
        /// cancellation throws ImageException.
        /// </summary>
        internal void WriteImage(params RemovableMediaDevice[] devices)
        {
            Contract.Requires(devices != null, "devices != null");
            Contract.Requires(devices.Length > 0, "devices.Length > 0");

            this.cancel = false;
            // A delegate over WriteData so its BeginInvoke and EndInvoke can run one write per
            // drive at the same time on pool threads.
            Action<SafeFileHandle, byte[], int> writeData = WriteData;
            // Declared outside the try so the finally can dispose whatever was opened; null means
            // that open step never completed.
            SafeFileHandle[] driveHandles = null,
                volumeHandles = null;

            // if a file, no lock is needed.
            // if a device, no lock is needed bc the driver being opened.
            using (FileStream source = OpenFileForRead(this.imagePath, ChunkLength))
            {
                // sourceLength starts as the file length and may be cut below; bytesRead counts
                // source bytes consumed, not the padded bytes written.
                long sourceLength = source.Length, bytesRead = 0;

                try
                {
                    // Drives are opened before their volumes, each for read and write with no
                    // sharing.
                    driveHandles = OpenDrivesForWrite(devices.Select(device => (uint)device.DriveIndex).ToArray());
                    long[] driveSizes = driveHandles.Select(GetDriveSize).ToArray();
                    // An image larger than every drive is cut to the largest drive's size; smaller
                    // drives stop at their own size in the loop. E.g. drives of 4 GB and 8 GB with
                    // a 10 GB image give a sourceLength of 8 GB.
                    sourceLength = Math.Min(driveSizes.Max(), sourceLength);

                    // lock all.
                    volumeHandles = OpenVolumesForRead(devices.Select(device => device.VolumeLetter[0]).ToArray());
                    // Each volume is locked first and then dismounted only if still mounted; any
                    // failure leaves through the finally below.
                    foreach (SafeFileHandle volumeHandle in volumeHandles)
                    {
                        LockVolume(volumeHandle);

                        if (DriveHelper.IsVolumeMounted(volumeHandle))
                            DismountVolume(volumeHandle);
                    }

                    // One slot per drive, in the same order as driveHandles and driveSizes; null
                    // marks a drive that got no write this round.
                    IAsyncResult[] writeResults = new IAsyncResult[driveHandles.Length];

                    // Drives write from lastBuffer while the next chunk is read into refillBuffer,
                    // so no buffer is overwritten while a write on it is in flight.
                    byte[] lastBuffer = new byte[ChunkLength], refillBuffer = new byte[ChunkLength];

                    // first read from source file. note that sourceLength could be updated (i.e. lessen).
                    int lastBytesRead = (int)Math.Min(sourceLength, ChunkLength);
                    // Primes lastBuffer before the loop; every later chunk is read inside the
                    // loop.
                    ReadData(source, lastBuffer, lastBytesRead);

                    // After the first pass the loop ends only through the break below or an
                    // exception, because lastBytesRead is only ever reset to a positive count.
                    while (lastBytesRead != 0)
                    {
                        // Checked at the start of each pass, so a cancel takes effect only after
                        // the previous chunk's writes have all finished.
                        if (this.cancel)
                            throw new ImageException(ExceptionSource.OperationCancelled, "Image writing was cancelled.",
                                new OperationCanceledException("The image writing was cancelled."));

                        // A drive takes whole sectors only, so the last chunk is padded with zeros
                        // up to the next sector.
                        int sectorBytes = (int)((lastBytesRead + SectorSize - 1) / SectorSize * SectorSize);
                        // E.g. a last chunk of 475712 bytes rounds up to 930 sectors, 476160
                        // bytes, and 448 zero bytes are cleared; a full 524288-byte chunk needs no
                        // padding and clears nothing.
                        Array.Clear(lastBuffer, lastBytesRead, sectorBytes - lastBytesRead);

                        // start writing to all devices.
                        for (int i = 0; i < driveHandles.Length; i++)
                        {
                            // A drive whose size has been reached gets no further writes, while
                            // larger drives carry on with the rest of the image.
                            long driveSize = driveSizes[i];
                            if (bytesRead < driveSize)
                            {
                                // Caps the write at the drive's end: a 600000-byte drive gets only
                                // 75712 bytes of the second chunk once 524288 bytes have been
                                // written.
                                int inDriveBytes = (int)Math.Min(sectorBytes, driveSize - bytesRead);
                                SafeFileHandle driveHandle = driveHandles[i];
                                // Every drive writes from the same lastBuffer at once; the writes
                                // only read it.
                                writeResults[i] = writeData.BeginInvoke(driveHandle, lastBuffer, inDriveBytes, null, null);
                            }
                            else
                                writeResults[i] = null;
                        }

                        // Adds the unpadded count, so padding never shifts the position in the
                        // source.
                        bytesRead += lastBytesRead;
                        long bytesRemaining = sourceLength - bytesRead;
                        if (bytesRemaining > 0)
                        {
                            // refill after initiating transfers to devices because refill can take time.
                            lastBytesRead = (int)Math.Min(bytesRemaining, ChunkLength);
                            // Reads into refillBuffer while the writes above are running;
                            // lastBuffer must not be touched until they end.
                            ReadData(source, refillBuffer, lastBytesRead);
                        }

                        // wait device tasks to complete and do error handling.
                        foreach (IAsyncResult writeResult in writeResults)
                        {
                            // Skips drives that were given no write this round.
                            if (writeResult == null)
                                continue;

                            try
                            {
                                // Blocks until that drive's write ends and rethrows on this thread
                                // any exception raised inside WriteData, so the first failing
                                // drive stops the whole run.
                                writeData.EndInvoke(writeResult);
                            }
                            catch (IOException e)
                            {
                                throw new ImageException(ExceptionSource.WriteError, "An I/O error occurred.", e);
                            }
                        }

                        // The last chunk skips the in-loop progress report; it is reported after
                        // the volumes are unlocked.
                        if (bytesRemaining == 0)
                            break;

                        // notify status only after all reads/writes completes from/to device.
                        this.OnProgressChanged(bytesRead, sourceLength);

                        // swap local buffers.
                        var temp = lastBuffer;
                        // Swapping only after all writes have ended makes the freshly read chunk
                        // the next one written and frees the old buffer for refilling.
                        lastBuffer = refillBuffer;
                        refillBuffer = temp;
                    }

                    // unlock before noitifying progress to avoid unexpected unplug.
                    foreach (SafeFileHandle volumeHandle in volumeHandles)
                    {
                        // Reached only on success; after a failure or cancel the volumes are not
                        // unlocked here, and their handles are just closed in the finally.
                        UnlockVolume(volumeHandle);
                    }

                    // After the last chunk bytesRead equals sourceLength, so this reports the full
                    // total.
                    this.OnProgressChanged(bytesRead, sourceLength);
                }
                finally
                {
                    // The null checks cover a failure before a handle array was assigned; the
                    // source stream is closed afterwards by the using block.
                    if (volumeHandles != null)
                        foreach (SafeFileHandle volumeHandle in volumeHandles)
                            volumeHandle.Dispose();

                    if (driveHandles != null)
                        foreach (SafeFileHandle driveHandle in driveHandles)
                            driveHandle.Dispose();
                }
            }

            // Reached only when nothing above threw.
            this.OnCompleted();
        }

        /// <summary>
        /// Only sets the flag; the running write sees it at the start of its next pass and throws
        /// an ImageException tagged OperationCancelled.
        /// </summary>
        internal void Cancel()
        {
            this.cancel = true;
        }

        /// <summary>
        /// True when value is a whole number of 512-byte sectors: 1024 gives true, 1000 gives
        /// false.
        /// </summary>
        private static bool IsSectorAligned(long value)
        {
            Contract.Requires(value > 0, "value > 0");

            return value % SectorSize == 0;
        }

        /// <summary>
        /// Wraps DriveHelper's IOException in an ImageException tagged UnableToLockVolume, so
        /// callers deal with one exception type.
        /// </summary>
        private static void LockVolume(SafeFileHandle volumeHandle)
        {
            Contract.Requires(volumeHandle != null, "volumeHandle != null");

            try
            {
                DriveHelper.LockVolume(volumeHandle);
            }
            catch (IOException e)
            {
                throw new ImageException(ExceptionSource.UnableToLockVolume, "Unable to lock volume.", e);
            }
        }

        /// <summary>
        /// Same wrapping as LockVolume, tagged UnableToUnlockVolume.
        /// </summary>
        private static void UnlockVolume(SafeFileHandle volumeHandle)
        {
            Contract.Requires(volumeHandle != null, "volumeHandle != null");

            try
            {
                DriveHelper.UnlockVolume(volumeHandle);
            }
            catch (IOException e)
            {
                throw new ImageException(ExceptionSource.UnableToUnlockVolume, "Unable to unlock volume.", e);
            }
        }

        /// <summary>
        /// Same wrapping as LockVolume, tagged UnableToDismountVolume.
        /// </summary>
        private static void DismountVolume(SafeFileHandle volumeHandle)
        {
            Contract.Requires(volumeHandle != null, "volumeHandle != null");

            try
            {
                DriveHelper.DismountVolume(volumeHandle);
            }
            catch (IOException e)
            {
                throw new ImageException(ExceptionSource.UnableToDismountVolume, "Unable to dismount volume.", e);
            }
        }

        /// <summary>
        /// A size of zero or less is turned into an IOException, so it is reported just like a
        /// failed query and every returned size is positive.
        /// </summary>
        private static long GetDriveSize(SafeFileHandle handle)
        {
            Contract.Requires(handle != null, "handle != null");
            Contract.Ensures(Contract.Result<long>() > 0, "Contract.Result<long>() > 0");

            try
            {
                long result;
                if ((result = DriveHelper.GetDriveSize(handle)) <= 0)
                    throw new IOException("Drive size returned zero or less.");
                else
                    return result;
            }
            catch (IOException e)
            {
                throw new ImageException(ExceptionSource.UnableToDetermineDriveSize, "Unable to determine size of drive.", e);
            }
        }

        /// <summary>
        /// Opens the file for sequential reading and lets other handles read but not write it; each
        /// failure becomes an ImageException tagged SourceImagePath with a message for that case.
        /// </summary>
        private static FileStream OpenFileForRead(string path, int bufferLength)
        {
            Contract.Requires(!path.IsNullOrWhiteSpace(), "!path.IsNullOrWhiteSpace()");
            Contract.Requires(bufferLength > 0, "bufferLength > 0");
            Contract.Ensures(Contract.Result<FileStream>() != null, "Contract.Result<FileStream>() != null");

            try
            {
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferLength,
                    FileOptions.SequentialScan);
            }
            catch (ArgumentException e) // non-file device on non-NTFS.
            {
                throw new ImageException(ExceptionSource.SourceImagePath, "The image path refers to a non-file device, " +
                    "such as \"con:\", \"com1:\", \"lpt1:\", etc. in a non-NTFS environment.", e);
            }
            catch (NotSupportedException e) // non-file device on NTFS or UNC path.
            {
                throw new ImageException(ExceptionSource.SourceImagePath, "The image path refers to a non-file device, " +
                    "such as \"con:\", \"com1:\", \"lpt1:\", etc. in a non-NTFS environment.", e);
            }
            catch (DirectoryNotFoundException e)
            {
                // DirectoryNotFoundException and PathTooLongException derive from IOException, so
                // their handlers must stay above the IOException handler to be reached.
                throw new ImageException(ExceptionSource.SourceImagePath, "The image path is invalid, such as being on an unmapped drive.", e);
            }
            catch (PathTooLongException e)
            {
                throw new ImageException(ExceptionSource.SourceImagePath, "The image path, file name, or both exceed the system-defined " +
                    "maximum length.\r\nFor example, on Windows-based platforms, paths must be less than 248 characters, and file names must " +
                    "be less than 260 characters.", e);
            }
            catch (IOException e)
            {
                throw new ImageException(ExceptionSource.SourceImagePath, "An I/O error occurred, such as specifying FileMode.CreateNew and the " +
                    "file specified by path already exists.", e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new ImageException(ExceptionSource.SourceImagePath, "The caller does not have the required permission.", e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ImageException(ExceptionSource.SourceImagePath, "The access requested is not permitted by the operating system for the specified path, " +
                    "such as when access is Write or ReadWrite and the file or directory is set for read-only access.", e);
            }
        }

        /// <summary>
        /// Opens the volume through the Win32 device path \\.\X: for reading only, sharing read and
        /// write with other handles.
        /// </summary>
        private static SafeFileHandle OpenVolumeForRead(char volumeLetter)
        {
            Contract.Requires((volumeLetter >= 'a' && volumeLetter <= 'z') || (volumeLetter >= 'A' && volumeLetter <= 'Z'),
                "(volumeLetter >= 'a' && volumeLetter <= 'z') || (volumeLetter >= 'A' && volumeLetter <= 'Z')");
            Contract.Ensures(Contract.Result<SafeFileHandle>() != null, "Contract.Result<SafeFileHandle>() != null");

            string path = "\\\\.\\" + volumeLetter + ":";
            SafeFileHandle result = NativeMethods.CreateFile(path, EFileAccess.GenericRead, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open,
                EFileAttributes.Normal, IntPtr.Zero);

            // CreateFile reports failure with an invalid handle instead of an exception; the last
            // Win32 error becomes the HRESULT of the inner IOException.
            if (result.IsInvalid)
            {
                throw new ImageException(ExceptionSource.UnableToAccessVolume, "Unable to open volume.", new IOException("Unable to open volume.",
                    Marshal.GetHRForLastWin32Error()));
            }

            return result;
        }

        /// <summary>
        /// Opens one handle per letter in order; if any open fails, the handles opened before it
        /// are closed and the original exception is rethrown.
        /// </summary>
        private static SafeFileHandle[] OpenVolumesForRead(IList<char> volumeLetters)
        {
            Contract.Requires(volumeLetters != null, "volumeLetters != null");
            Contract.Ensures(Contract.Result<SafeFileHandle[]>() != null, "Contract.Result<SafeFileHandle[]>() != null");

            SafeFileHandle[] result = new SafeFileHandle[volumeLetters.Count];

            try
            {
                for (int i = 0; i < volumeLetters.Count; i++)
                    result[i] = OpenVolumeForRead(volumeLetters[i]);
            }
            catch (ImageException) // dispose all previously opened handles upon any failure.
            {
                // Slots from the failing index onward are still null.
                foreach (SafeFileHandle handle in result)
                    if (handle != null)
                        handle.Close();

                throw;
            }

            return result;
        }

        /// <summary>
        /// Opens \\.\PhysicalDriveN for read and write with no sharing, so no other handle can open
        /// the drive while this one is held.
        /// </summary>
        private static SafeFileHandle OpenDriveForWrite(uint driveIndex)
        {
            Contract.Ensures(Contract.Result<SafeFileHandle>() != null, "Contract.Result<SafeFileHandle>() != null");

            string path = "\\\\.\\PhysicalDrive" + driveIndex;
            SafeFileHandle result = NativeMethods.CreateFile(path, EFileAccess.GenericRead | EFileAccess.GenericWrite,
                FileShare.None, IntPtr.Zero, FileMode.Open, EFileAttributes.SequentialScan, IntPtr.Zero);

            if (result.IsInvalid)
            {
                throw new ImageException(ExceptionSource.UnableToAccessDevice, "Unable to open drive.", new IOException("Unable to open drive.",
                    Marshal.GetHRForLastWin32Error()));
            }

            return result;
        }

        /// <summary>
        /// Same open-all-or-close-all pattern as OpenVolumesForRead, taking drive numbers.
        /// </summary>
        private static SafeFileHandle[] OpenDrivesForWrite(IList<uint> driveIndices)
        {
            Contract.Requires(driveIndices != null, "driveIndices != null");
            Contract.Ensures(Contract.Result<SafeFileHandle[]>() != null, "Contract.Result<SafeFileHandle[]>() != null");

            SafeFileHandle[] result = new SafeFileHandle[driveIndices.Count];

            try
            {
                for (int i = 0; i < driveIndices.Count; i++)
                    result[i] = OpenDriveForWrite(driveIndices[i]);
            }
            catch (ImageException) // dispose all previously opened handles upon any failure.
            {
                foreach (SafeFileHandle handle in result)
                    if (handle != null)
                        handle.Close();

                throw;
            }

            return result;
        }

        /// <summary>
        /// Fills buffer from index 0 with exactly count bytes or throws ReadError. E.g. for count
        /// 524288, a first Read that returns 300000 bytes is followed by another Read for the
        /// remaining 224288.
        /// </summary>
        private static void ReadData(Stream stream, byte[] buffer, int count)
        {
            Contract.Requires(stream != null, "stream != null");
            Contract.Requires(buffer != null, "buffer != null");
            Contract.Requires(count > 0, "count > 0");
            Contract.Requires(count <= buffer.Length, "count <= buffer.Length");

            try
            {
                // for file stream, conceivably read once is enough, but need to be safe.
                int totalBytesRead = 0;
                do
                {
                    // needs to be looped because stream.Read can return lesser than count bytes.
                    int bytesRead = stream.Read(buffer, totalBytesRead, count);

                    // if 0 bytes are read, EOF encountered, exit.
                    if (bytesRead == 0)
                        break;

                    totalBytesRead += bytesRead;
                    count -= bytesRead;
                } while (count > 0);

                // A nonzero remainder means the stream ended first; this ImageException is not an
                // IOException, so it passes the catch below unchanged.
                if (count != 0)
                    throw new ImageException(ExceptionSource.ReadError, "Error occurred during read.",
                        new IOException("Unexpected end of source image file encountered."));
            }
            catch (IOException e)
            {
                throw new ImageException(ExceptionSource.ReadError, "Error occurred during read.", e);
            }
        }

        /// <summary>
        /// Writes synchronously because no OVERLAPPED structure is passed; it runs on a pool thread
        /// through the delegate in WriteImage.
        /// </summary>
        private static void WriteData(SafeFileHandle handle, byte[] data, int count)
        {
            Contract.Requires(handle != null, "handle != null");
            Contract.Requires(data != null, "data != null");
            Contract.Requires(count > 0 && count <= data.Length, "count > 0 && count <= data.Length");

            try
            {
                int bytesWritten;
                if (!NativeMethods.WriteFile(handle, data, count, out bytesWritten, IntPtr.Zero))
                    throw new IOException("Write error occurred.", Marshal.GetHRForLastWin32Error());

                // A short write counts as a failure, since the next chunk would otherwise land at
                // the wrong offset on the drive.
                if (bytesWritten != count)
                    throw new IOException("Partial write occurred.");
            }
            catch (IOException e)
            {
                // there's no retry sequence here because the buffer is already as little as possible,
                // the rest is up to storage to deal with remapping bad sectors.
                throw new ImageException(ExceptionSource.WriteError, "An I/O error occurred.", e);
            }
        }

        /// <summary>
        /// Copies the delegate to a local first, so an unsubscribe on another thread between the
        /// check and the call cannot leave it null.
        /// </summary>
        private void OnProgressChanged(long bytesTransferred, long bytesTotal)
        {
            Contract.Requires(bytesTransferred >= 0 && bytesTransferred <= bytesTotal,
                "bytesTransferred >= 0 && bytesTransferred <= bytesTotal");
            Contract.Requires(bytesTotal > 0, "bytesTotal > 0");

            EventHandler<ProgressChangedEventArgs> progressChanged = this.ProgressChanged;
            if (progressChanged != null)
                progressChanged(this, new ProgressChangedEventArgs(bytesTransferred, bytesTotal));
        }

        /// <summary>
        /// Same copy-then-invoke pattern as OnProgressChanged.
        /// </summary>
        private void OnErrorOccurred(ErrorEventArgs e)
        {
            Contract.Requires(e != null, "e != null");

            EventHandler<ErrorEventArgs> errorOccurred = this.ErrorOccurred;
            if (errorOccurred != null)
                errorOccurred(this, e);
        }

        /// <summary>
        /// Passes EventArgs.Empty because no data goes with completion.
        /// </summary>
        private void OnCompleted()
        {
            EventHandler completed = this.Completed;
            if (completed != null)
                completed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Code Contracts invariant stating that the image path is never null or empty for the life
        /// of the object.
        /// </summary>
        [ContractInvariantMethod]
        private void ObjectInvariant()
        {
            Contract.Invariant(!string.IsNullOrEmpty(this.imagePath), 
                "!string.IsNullOrEmpty(this.imagePath)");
        }
    }
}
