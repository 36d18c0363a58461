/*
 * Accumulates printer commands as byte arrays in call order. Each array starts with a one-byte
 * command code followed by that command's arguments. Callers append commands through the methods,
 * then read the sequence from Commands.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IPrintServices
{
    public class PrintCommands
    {
        /// <summary>
        /// Returns the field's list itself, so changes made through it show up in later reads.
        /// </summary>
        public List<byte[]> Commands
        {
            get { return _commands; }
        }
        private List<byte[]> _commands = new List<byte[]>();
        private enum PrintCommandTypes : int
        {
            DrawBackground = 0x00,
            GotoXY = 0x01,
            PrintText = 0x02,
            DefaultScreen = 0x03,
            PrintTextXY = 0x04,
            DefaultScreenAfter = 0x05,
            LockScreen = 0x06,
            UnlockScreen = 0x07,
            Beep = 0x08,
        }
        public PrintCommands()
        {
        }
        public void DrawBackground()
        {
            _commands.Add(new byte[] { (byte)PrintCommandTypes.DrawBackground });
        }
        /// <summary>
        /// Sends the code and then the file name as raw UTF-8 bytes, with no length prefix or
        /// terminator.
        /// </summary>
        public void DrawBackground(string backgroundFile)
        {
            byte[] file = Encoding.UTF8.GetBytes(backgroundFile);
            byte[] fileArray = new byte[file.Length + 1];
            fileArray[0] = (byte)PrintCommandTypes.DrawBackground;
            file.CopyTo(fileArray, 1);
            _commands.Add(fileArray);
        }
        /// <summary>
        /// For example, x=2, y=5 and "Hi" give the five bytes 04 02 05 48 69.
        /// </summary>
        public void PrintText(byte x, byte y, string text)
        {
            byte[] byteText = Encoding.UTF8.GetBytes(text);
            byte[] textArray = new byte[byteText.Length + 3];
            textArray[0] = (byte)PrintCommandTypes.PrintTextXY;
            textArray[1] = x;
            textArray[2] = y;
            byteText.CopyTo(textArray, 3);
            _commands.Add(textArray);
        }
        public void Beep(BeepTypes beepType)
        {
            _commands.Add(new byte[] { (byte)PrintCommandTypes.Beep, (byte)beepType });
        }
        /// <summary>
        /// A zero delay is raised to one and then sent low byte first, so 300 gives the bytes 05 2C
        /// 01.
        /// </summary>
        public void DefaultScreen(ushort delay)
        {
            if (delay < 1) delay = 1;
            _commands.Add(new byte[] { (byte)PrintCommandTypes.DefaultScreenAfter, (byte)(delay & 0xFF), (byte)((delay >> 0x08) & 0xFF) });
        }
    }
    public enum BeepTypes : int
    {
        OneShortBeep = 0x01,
        TwoShortBeeps = 0x02,
        ThreeShortBeeps = 0x03,
        OneLongBeep = 0x04,
        FiveShortBeeps = 0x05
    }
}
