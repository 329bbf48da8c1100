/*
 * The chunk codes StreamSplitter names: four ASCII characters read as a little-endian dword.
 */
namespace AudioStreamSplitter
{
    /// <summary>
    /// Holds the codes that are compared with the raw dwords of a chunk header, as AVIReader does
    /// with RIFF, LIST and movi.
    /// </summary>
    static class FOURCC
    {
        /// <summary>
        /// The first character sits in the low byte: R is 0x52, so RIFF reads as 0x46464952.
        /// </summary>
        public const uint RIFF = 0x46464952;
        public const uint LIST = 0x5453494C;
        /// <summary>
        /// The underscore stands for a space, the 0x20 in the high byte.
        /// </summary>
        public const uint AVI_ = 0x20495641;
        public const uint AVIX = 0x58495641;
        public const uint hdrl = 0x6C726468;
        public const uint strl = 0x6C727473;
        public const uint strh = 0x68727473;
        public const uint strf = 0x66727473;
        public const uint indx = 0x78646E69;
        public const uint idx1 = 0x31786469;
        public const uint movi = 0x69766F6D;
        public const uint odml = 0x6C6D646F;
        public const uint auds = 0x73647561;
        public const uint WAVE = 0x45564157;
        public const uint fmt_ = 0x20746D66;
        public const uint data = 0x61746164;
    }
}
