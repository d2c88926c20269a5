namespace ScreenLock
{
    /// <summary>
    /// A registered user: one line "ID===template base64!!!photo base64" of template.txt.
    /// </summary>
    public class FRUser
    {
        public string Id { get; set; }

        /// <summary>
        /// The face template that Recognition matches against.
        /// </summary>
        public byte[] Templete { get; set; }

        /// <summary>
        /// The photo, 320 wide, as JPEG in base64.
        /// </summary>
        public string Photo { get; set; }
    }
}
