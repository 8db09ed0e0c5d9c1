// Plain stand-in for the FrontChat PDV application (another program, not in this repository):
// it opens its main window, writes the ready signal that the launcher waits for, and stays open.
using System;
using System.IO;
using System.Windows.Forms;

internal static class FrontChatPdv {
    [STAThread]
    private static void Main() {
        var form = new Form { Text = "FrontChat PDV" };
        form.Shown += delegate { File.WriteAllText(Path.Combine(Path.GetTempPath(), "frontchat-pdv-boot-" + Environment.GetEnvironmentVariable("FRONTCHAT_PDV_BOOT_TOKEN") + ".ready"), "ready"); };
        Application.Run(form);
    }
}
