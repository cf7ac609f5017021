namespace SyveBex.UsbDuplicator.ImageWriter
{
    internal sealed class RemovableMediaDevice
    {
        /// <summary>
        /// The N of \\.\PhysicalDriveN.
        /// </summary>
        internal int DriveIndex { get; set; }

        /// <summary>
        /// For example "E:".
        /// </summary>
        internal string VolumeLetter { get; set; }

        /// <summary>
        /// How the drive list shows it, for example "E: (PhysicalDrive1)".
        /// </summary>
        public override string ToString()
        {
            return this.VolumeLetter + " (PhysicalDrive" + this.DriveIndex + ")";
        }
    }
}
