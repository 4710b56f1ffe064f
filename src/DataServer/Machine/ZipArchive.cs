namespace DataServer.Machine
{
    /// <summary>
    /// Has no members besides an empty constructor.
    /// </summary>
    internal class ZipArchive
    {
        /// <summary>
        /// Khởi tạo đối tượng
        /// </summary>
        public ZipArchive()
        {
        }
    }
}
