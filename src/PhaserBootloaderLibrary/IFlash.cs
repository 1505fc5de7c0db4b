/*
 * Describes each programmable part by a letter and a byte size. Image sizes its buffer from Size,
 * and PhaserBootloader picks the device's memory space from the letter.
 */
namespace PhaserBootloaderLibrary
{
    /// <summary>
    /// A programmable part: its type letter and its size in bytes.
    /// </summary>
    public interface IFlash
    {
        char FlashType { get; }
        int Size { get; }
    }

    public class XMCFlash : IFlash
    {
        public char FlashType => 'X';
        public int Size => 0x10000;
    }

    public class AlteraFPGAFlash : IFlash
    {
        /// <summary>
        /// The values are byte counts that the constructor takes as Size.
        /// </summary>
        public enum FlashSize
        {
            _4KFPGASize = 0x8000,
            _8KFPGASize = 0x10000,
            _16KFPGASize = 0x20000
        }

        public AlteraFPGAFlash(FlashSize size)
        {
            Size = (int)size;
        }

        public char FlashType => 'F';
        public int Size { get; }
    }

    public class EEPROM : IFlash
    {
        public char FlashType => 'E';
        public int Size => 0x1000;
    }
}
