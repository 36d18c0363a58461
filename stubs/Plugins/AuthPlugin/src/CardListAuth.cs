// Stand-in for a customer online-authorization plug-in (APS400.IAuthServices.IAuthService, loaded
// by 011 APS400ExtAuthThread): grants the cards listed in AuthCards.txt beside this DLL (one card
// code a line, as AuthRequest.CardString writes it, case-insensitive; empty lines and lines
// starting with # are skipped) and refuses all others. The file is read on every request.
using System;
using System.IO;
using APS400.IAuthServices;

namespace AuthPluginStandIn
{
    public class CardListAuth : IAuthService
    {
        /// <summary>
        /// Results sent back to the controller in its 0x7D answer (the server passes 1..3).
        /// </summary>
        public const int Granted = 1;
        public const int Refused = 2;
        public const string CardFileName = "AuthCards.txt";

        public static string CardFile
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(CardListAuth).Assembly.Location), CardFileName); }
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public int AuthRequest(int systemId, int readerAddress, string cardString, int keyCode, DateTime dateTime)
        {
            if (cardString == null || !File.Exists(CardFile)) return Refused;
            foreach (string line in File.ReadAllLines(CardFile))
            {
                string card = line.Trim();
                if (card.Length == 0 || card.StartsWith("#")) continue;
                if (string.Equals(card, cardString.Trim(), StringComparison.OrdinalIgnoreCase)) return Granted;
            }
            return Refused;
        }
    }
}
