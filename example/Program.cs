/*
 * Hands the product's facts, the arguments and a MainForm factory to ValnovikApp.Run.
 */
using Valnovik.Common;

namespace ExampleNotes;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args) =>
        Valnovik.Common.ValnovikApp.Run(ProductInfo.Load(), args, () => new MainForm(args));
}
