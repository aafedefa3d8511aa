/*
 * Configures a DeviceWalker from the command line and starts the chosen mode. The walker gets the
 * folder, the trailing actions as data scope, and a manual or automatic trigger. Service mode
 * calls OnStart, blocks until SIGTERM or SIGINT, then calls OnStop.
 */
using System.Runtime.InteropServices;
using dca_lib;

// dca_console FOLDER MODE [ACTION...]: starts the PAT DCA with FOLDER as its main folder
string[] modes = { "offline", "console", "run", "service", "ping" };
if (args.Length < 2 || !modes.Contains(args[1]))
{
    Console.WriteLine("usage: dca_console FOLDER offline|console|run|service|ping [ACTION...]");
    return 1;
}
DeviceWalker walker = new DeviceWalker();
walker.setMainFolderPath(args[0]);
string[] actions = args.Skip(2).ToArray();
// Offline mode or any named action gives a manual trigger; otherwise the trigger is automatic.
walker.setActionTrigger(actions.Length > 0 || args[1] == "offline" ? "manual" : "auto");
walker.setActionDataScope(actions);
switch (args[1])
{
    case "offline": walker.startconsoleOffline(); break;
    case "console": walker.startconsole(); break;
    case "run": walker.startservice(); break;
    case "ping": walker.startpatdcaping(); break;
    case "service":
        ManualResetEventSlim stop = new ManualResetEventSlim();
        // Cancelling the signal stops the runtime from terminating at once, so OnStop still runs
        // after the wait returns.
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
        using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
        {
            walker.OnStart(actions);
            stop.Wait();
        }
        walker.OnStop();
        break;
}
return 0;
