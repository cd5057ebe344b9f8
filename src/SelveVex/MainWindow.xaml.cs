using System;
using System.Windows;

namespace SelveVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public string companyID;

        public MainWindow()
        {
            // The company ID is the installer's first command-line argument
            var args = Environment.GetCommandLineArgs();
            // Index 0 holds the program's own path; companyID stays null when no argument is
            // given.
            companyID = args.Length > 1 ? args[1] : null;
            InitializeComponent();
            // MainFrame exists only after InitializeComponent has run.
            MainFrame.Content = new Settings(this);
        }
    }
}
