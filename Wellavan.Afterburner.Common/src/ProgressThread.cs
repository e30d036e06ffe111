/*
 * Runs the progress window on its own STA background thread with a message loop, and lets other
 * threads drive it by posting to that thread's SynchronizationContext. Start creates the thread
 * and blocks until the form and context exist; Update and Stop do nothing before that. All state
 * is static, so every instance shares one window.
 */
using System.Threading;
using System.Windows.Forms;

namespace Wellavan.Afterburner.Common
{
	public class ProgressThread
	{
		static Thread _guiThread;
		static readonly AutoResetEvent _guiThreadEvent = new AutoResetEvent(false);
		static SynchronizationContext _guiThreadSynchronizationContext;
		static ProgressForm _progressForm;
		// Mono aborts a background thread's message loop at process exit, which can hang the exit
		// or close the form through Application.Exit: Stop ends the loop there instead.
		static readonly bool _mono = System.Environment.OSVersion.Platform == System.PlatformID.Unix;

		public void Start()
		{
			_guiThread = new Thread(GuiThreadMethod)
			{
				Name = "Progress",
				IsBackground = true
			};
			_guiThread.SetApartmentState(ApartmentState.STA);
			_guiThread.Start();

			// Without this wait, the context could still be null when Post is called below.
			_guiThreadEvent.WaitOne();

			_guiThreadSynchronizationContext.Post(
				delegate(object param)
				{
					_progressForm.Show();
				},
				null);
		}

		public void Stop()
		{
			if (_guiThreadSynchronizationContext == null)
			{
				return;
			}

			_guiThreadSynchronizationContext.Post(
				delegate(object param)
				{
					_progressForm.Hide();
					if (_mono)
						Application.ExitThread();
				},
				null);
			if (_mono)
				_guiThread.Join();
		}

		public void Update(
			string currentName,
			int currentProcessedCount,
			int currentTotalCount,
			int overallProcessedCount,
			int overallTotalCount)
		{
			if (_guiThreadSynchronizationContext == null)
			{
				return;
			}

			_guiThreadSynchronizationContext.Post(
				delegate(object param)
				{
					_progressForm.UpdateProgress(
						currentName,
						currentProcessedCount,
						currentTotalCount,
						overallProcessedCount,
						overallTotalCount);
				},
				null);
		}

		static void GuiThreadMethod()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Creating the form first installs the Windows Forms synchronization context on this
			// thread, which Current then returns.
			_progressForm = new ProgressForm();

			_guiThreadSynchronizationContext = SynchronizationContext.Current;
			_guiThreadEvent.Set();

			// Runs the message loop without a main form, so hiding the form does not end the loop.
			Application.Run();
		}
	}
}
