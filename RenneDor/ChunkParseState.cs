/*
 * States of a chunk reader: length, extension, data, EHeader, closing CRLF.
 */
namespace RenneDor
{
    public enum ChunkParseState
    {
        readChunkLen = 0,
        readExtension = 1,
        readData = 2,
        readEHeader = 3,
        readChunkBodyEndingCRLF = 4
    }
}
