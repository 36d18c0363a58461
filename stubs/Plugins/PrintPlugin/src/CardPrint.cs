// Stand-in for a customer print plug-in (IPrintServices.IPrintService, loaded by 012
// ExtPrintThread): answers every print request with PrintCommands that clear the screen, show
// the card code (and the key code when one was pressed) and give one short beep.
using System;
using IPrintServices;

namespace PrintPluginStandIn
{
    public class CardPrint : IPrintService
    {
        public void Open()
        {
        }

        public void Close()
        {
        }

        public PrintCommands PrintRequest(int siteId, int moduleId, string cardId, int keyCode, DateTime dateTime)
        {
            PrintCommands commands = new PrintCommands();
            commands.DrawBackground();
            commands.PrintText(0, 0, "Card " + (cardId ?? string.Empty));
            if (keyCode != 0) commands.PrintText(0, 1, "Key " + keyCode);
            commands.Beep(BeepTypes.OneShortBeep);
            return commands;
        }
    }
}
