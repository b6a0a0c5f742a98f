// Plays Inventor's part for the add-in on the Inventor stand-in: the main frame and the ribbon button, nothing more.
// Usage: mono ExampleHost.exe [model file]   (e.g. stubs/samples/Frame.iam; no argument: no document is open)
using System.Drawing;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var app = new Inventor.Application();
        if (args.Length > 0) app.Documents.Open(Path.GetFullPath(args[0]), true);   // becomes the active document

        Application.EnableVisualStyles();
        var frame = new Form
        {
            Text = "Autodesk Inventor (example host)",
            ClientSize = new Size(420, 110),
            StartPosition = FormStartPosition.Manual,
            Location = new Point(20, 20),
        };
        var ribbonButton = new Button { Text = "Export Expert Tool", AutoSize = true, Location = new Point(16, 16) };
        frame.Controls.Add(ribbonButton);
        frame.Controls.Add(new Label
        {
            Text = args.Length > 0 ? "Document: " + Path.GetFileName(args[0]) : "No document open",
            AutoSize = true, Location = new Point(16, 64),
        });

        // The ribbon button: Inventor runs the add-in's button definition.
        void Press() => app.CommandManager.ControlDefinitions["InvExport_OpenWindow"].Execute();
        ribbonButton.Click += (_, _) => Press();

        var addin = new InvExport.AddInServer();
        frame.HandleCreated += (_, _) => app.MainFrameHWND = (int)frame.Handle;   // the add-in's window is owned by the frame
        frame.Load += (_, _) => addin.Activate(new Inventor.ApplicationAddInSite(app), true);
        frame.Shown += (_, _) => Press();                                          // press the button once at start
        frame.FormClosed += (_, _) => addin.Deactivate();

        Application.Run(frame);
    }
}
