using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.ThreadsMap
{
    /// <summary>
    /// Windows Forms host of the ThreadsMap control, for the add-in's tool window
    /// (Windows2.CreateToolWindow2 creates it by its class name through COM).
    /// </summary>
    [ComVisible(true)]
    [Guid("3c6f1d52-8a0e-4b7c-9e15-2f4a6b8d0c91")]
    public class ThreadsMapHost : UserControl, IDataProcessor<string>
    {
        private readonly ThreadsMap threadsMap = new ThreadsMap();

        public ThreadsMapHost()
        {
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = threadsMap });
        }

        public string Data
        {
            get { return threadsMap.Data; }
            set { threadsMap.Data = value; }
        }

        public Action<Exception> ExceptionHandler
        {
            get { return threadsMap.ExceptionHandler; }
            set { threadsMap.ExceptionHandler = value; }
        }

        public void Cancel()
        {
            threadsMap.Cancel();
        }
    }
}
