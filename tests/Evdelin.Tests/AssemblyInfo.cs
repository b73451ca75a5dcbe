using Xunit;

// The main window is one static instance (MainForm.mainForm): tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization= true)]
