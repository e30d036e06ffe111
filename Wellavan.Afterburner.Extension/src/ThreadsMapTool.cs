namespace Wellavan.Afterburner.Extension
{
    using Common;
    using Microsoft.VisualStudio.Shell;
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("f7a4d5e7-d3e1-47cb-87cd-c8823a272875")]
    public class ThreadsMapTool : ToolWindowPane, IDataProcessor<string>
    {
        /// <summary>
        /// A null service provider is passed to the base. The hosted control is created once, here,
        /// and every property below casts Content back to it.
        /// </summary>
        public ThreadsMapTool()
            : base(null)
        {
            this.Caption = "ThreadsMapTool";
            this.Content = new ThreadsMap.ThreadsMap();
        }

        /// <summary>
        /// Setting Data to null is what the package does on dispose to clear the map.
        /// </summary>
        public string Data
        {
            get
            {
                return ((ThreadsMap.ThreadsMap)this.Content).Data;
            }

            set
            {
                ((ThreadsMap.ThreadsMap)this.Content).Data = value;
            }
        }

        /// <summary>
        /// Forwards to the control, which reports its errors through this callback when one is set.
        /// </summary>
        public Action<Exception> ExceptionHandler
        {
            get
            {
                return ((ThreadsMap.ThreadsMap)this.Content).ExceptionHandler;
            }

            set
            {
                ((ThreadsMap.ThreadsMap)this.Content).ExceptionHandler = value;
            }
        }

        /// <summary>
        /// Passes the request straight on to the control, which decides what is stopped.
        /// </summary>
        public void Cancel()
        {
            ((ThreadsMap.ThreadsMap)this.Content).Cancel();
        }
    }
}
