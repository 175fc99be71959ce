/*
 * Runs either as a background add-on refresh that exits with a code, or as the single interactive
 * instance. A later launch passes its product to the running instance and exits; with --setup, it
 * exits early when the product is already licensed.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Renterix.Licensing;
using System.Windows.Forms;
namespace ValviVex
{
    static class Program
    {
        [STAThread] static void Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            string refreshProduct = AddOnRefresh.RequestedProduct(args);
            if (refreshProduct != null)
            { Environment.ExitCode = AddOnRefresh.RunAsync(
                refreshProduct, AddOnRefresh.ResultPath(args)).GetAwaiter().GetResult(); return; }
            var startProduct = AssistantLaunch.Product(args);
            if (args.Contains("--setup") && AssistantLaunch.SetupAlreadyLicensed(startProduct)) return;
            using (var ownership=new AssistantLaunch()) {
                if (!ownership.IsFirst) { ownership.Notify(startProduct); return; }
                // Reading Handle creates the window handle before Listen and Application.Run are
                // called.
                using (var form=new MainForm(startProduct)) { var handle=form.Handle; ownership.Listen(form); Application.Run(form); }
            }
        }
    }
}
