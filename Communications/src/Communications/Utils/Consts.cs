namespace Communications.Utils
{
    public static class Consts
    {
        /// <summary>
        /// Largest message read from a socket in one piece, and the size limit of one batch of
        /// small files sent as a single stream.
        /// </summary>
        public const int MAXIMUM_TRANSMIT_UNIT = 1024 * 1024;
    }
}
