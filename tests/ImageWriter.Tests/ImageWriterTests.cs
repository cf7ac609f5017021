/*
 * Tests DriveHelper and ImageWriter against a temporary folder named in KERNEL32_STUB_DEVICES,
 * where each test creates PhysicalDriveN files and symlinks named by volume letter. The tests
 * cover device listing, writing to drives larger and smaller than the image, cancelling from a
 * progress handler, and errors from the asynchronous write. Dispose removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using SyveBex.UsbDuplicator.Utilities;

using Xunit;

namespace SyveBex.UsbDuplicator.ImageWriter.Tests
{
    /// <summary>
    /// Each test lays out a stand-in device folder of its own (see stubs/kernel32). The tests are
    /// in one class, so they run one at a time and never share KERNEL32_STUB_DEVICES.
    /// </summary>
    public sealed class ImageWriterTests : IDisposable
    {
        /// <summary>
        /// Image and drive sizes are set in multiples of this, 524,288 bytes.
        /// </summary>
        private const int ChunkLength = 524288;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own randomly named
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string imagePath;
        private bool completed;

        public ImageWriterTests()
        {
            Directory.CreateDirectory(this.folder);
            Environment.SetEnvironmentVariable("KERNEL32_STUB_DEVICES", this.folder);
            this.imagePath = Path.Combine(this.folder, "image.img");
        }

        public void Dispose()
        {
            // The recursive delete removes the image, drive files and links together.
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Unix symlink from libc. It returns 0 on success, which AddDrive asserts.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        /// <summary>
        /// A drive file of the given size, and the volume letter as a link to it.
        /// </summary>
        private string AddDrive(int driveIndex, long size, string volumeLetter)
        {
            string drivePath = Path.Combine(this.folder, "PhysicalDrive" + driveIndex);
            // With size 0 no drive file is made, which leaves the volume link dangling.
            if (size > 0)
                using (FileStream drive = File.Create(drivePath))
                    drive.SetLength(size);
            // The link is named by the bare letter, for example "E" pointing to PhysicalDrive1.
            Assert.Equal(0, symlink(drivePath, Path.Combine(this.folder, volumeLetter)));
            return drivePath;
        }

        private byte[] CreateImage(int length)
        {
            byte[] image = new byte[length];
            // A fixed seed gives the same bytes on each run. Random content exposes any chunk
            // written at the wrong offset.
            new Random(1).NextBytes(image);
            File.WriteAllBytes(this.imagePath, image);
            return image;
        }

        private ImageWriter CreateWriter()
        {
            ImageWriter writer = new ImageWriter(this.imagePath);
            writer.Completed += (sender, e) => this.completed = true;
            return writer;
        }

        [Fact]
        public void GetRemovableMediaDevices_ListsRemovableVolumesWhoseDriveOpens()
        {
            this.AddDrive(2, ChunkLength, "F");
            this.AddDrive(1, ChunkLength, "E");
            this.AddDrive(3, 0, "G"); // a card reader with no card: its drive file is missing.
            File.WriteAllText(Path.Combine(this.folder, "C"), ""); // a fixed volume.

            // E lists before F even though F was added first, because the scan runs from A to Z. G
            // and C are left out.
            Assert.Equal(new[] { "E: (PhysicalDrive1)", "F: (PhysicalDrive2)" },
                DriveHelper.GetRemovableMediaDevices().Select(device => device.ToString()));
        }

        /// <summary>
        /// 2.5 chunks is 1,310,720 bytes. That is more than the small drive's 1,048,576 and less
        /// than the large drive's 2,097,152.
        /// </summary>
        [Theory]
        [InlineData(ChunkLength * 5 / 2)]
        [InlineData(ChunkLength * 5 / 2 + 100)] // the last sector is part filled.
        public void WriteImage_FillsEachDriveUpToItsSize(int imageLength)
        {
            byte[] image = this.CreateImage(imageLength);
            string largeDrive = this.AddDrive(1, 4 * ChunkLength, "E");
            string smallDrive = this.AddDrive(2, 2 * ChunkLength, "F");
            ImageWriter writer = this.CreateWriter();
            ProgressChangedEventArgs lastProgress = null;
            writer.ProgressChanged += (sender, e) => lastProgress = e;

            writer.WriteImage(DriveHelper.GetRemovableMediaDevices().ToArray());

            Assert.Equal(image, File.ReadAllBytes(largeDrive).Take(image.Length).ToArray());
            // Comparing the whole small drive file shows that the write stopped at the drive's
            // size and did not grow it.
            Assert.Equal(image.Take(2 * ChunkLength).ToArray(), File.ReadAllBytes(smallDrive));
            // Progress ends at the image length, not at the sum written across drives.
            Assert.Equal(image.Length, lastProgress.BytesTransferred);
            Assert.Equal(image.Length, lastProgress.BytesTotal);
            Assert.True(this.completed);
        }

        [Fact]
        public void Cancel_EndsTheWriteAfterTheCurrentChunk()
        {
            this.CreateImage(3 * ChunkLength);
            this.AddDrive(1, 4 * ChunkLength, "E");
            ImageWriter writer = this.CreateWriter();
            // Cancelling on the first progress report must make WriteImage throw before Completed
            // fires.
            writer.ProgressChanged += (sender, e) => writer.Cancel();

            ImageException exception = Assert.Throws<ImageException>(
                () => writer.WriteImage(DriveHelper.GetRemovableMediaDevices().ToArray()));

            Assert.Equal(ExceptionSource.OperationCancelled, exception.ExceptionSource);
            Assert.False(this.completed);
        }

        [Fact]
        public void WriteImageAsync_ReportsAMissingImage()
        {
            ImageWriter writer = this.CreateWriter();
            Exception error = null;
            using (ManualResetEventSlim errorOccurred = new ManualResetEventSlim())
            {
                writer.ErrorOccurred += (sender, e) => { error = e.GetException(); errorOccurred.Set(); };

                // No image file was created, so the write fails at the image path and reports this
                // through ErrorOccurred.
                writer.WriteImageAsync(new RemovableMediaDevice { DriveIndex = 1, VolumeLetter = "E:" });

                // Waits up to ten seconds for the error event from the background write.
                Assert.True(errorOccurred.Wait(10000));
            }

            Assert.Equal(ExceptionSource.SourceImagePath, Assert.IsType<ImageException>(error).ExceptionSource);
            Assert.False(this.completed);
        }
    }
}
