/*
 * Progress window with two bars, one for the current item and one overall, and a label with the
 * current item's name; UpdateProgress sets all of them at once. Closing the window asks for
 * confirmation, and a confirmed close ends the whole process.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Wellavan.Afterburner.Common
{
	class ProgressForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		ProgressBar _currentProgress;
		Label label1;
		Label _currentNameLbl;
		Label label2;
		ProgressBar _overallProgress;

		public ProgressForm()
		{
			InitializeComponent();
		}

		public void UpdateProgress(
			string currentName,
			int currentProcessedCount,
			int currentTotalCount,
			int overallProcessedCount,
			int overallTotalCount)
		{
			_currentNameLbl.Text = currentName;
			// Maximum is set before Value so a count within the new total is accepted even when it
			// exceeds the old maximum.
			_currentProgress.Maximum = currentTotalCount;
			_currentProgress.Value = currentProcessedCount;
			_overallProgress.Maximum = overallTotalCount;
			_overallProgress.Value = overallProcessedCount;
		}

		private void ProgressForm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			System.Environment.Exit(-1);
		}

		private void ProgressForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// Answering No, which is the default button, cancels the close.
			e.Cancel = MessageBox.Show(
				"Are you sure you want to cancel the report generation?",
				"Wellavan Afterburner Reporter",
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button2) == DialogResult.No;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this._currentProgress = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this._currentNameLbl = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this._overallProgress = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// _currentProgress
			// 
			this._currentProgress.Location = new System.Drawing.Point(12, 25);
			this._currentProgress.Name = "_currentProgress";
			this._currentProgress.Size = new System.Drawing.Size(358, 23);
			this._currentProgress.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(44, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Current:";
			// 
			// _currentNameLbl
			// 
			this._currentNameLbl.AutoSize = true;
			this._currentNameLbl.Location = new System.Drawing.Point(62, 9);
			this._currentNameLbl.Name = "_currentNameLbl";
			this._currentNameLbl.Size = new System.Drawing.Size(0, 13);
			this._currentNameLbl.TabIndex = 2;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(9, 66);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(43, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "Overall:";
			// 
			// _overallProgress
			// 
			this._overallProgress.Location = new System.Drawing.Point(12, 82);
			this._overallProgress.Name = "_overallProgress";
			this._overallProgress.Size = new System.Drawing.Size(358, 23);
			this._overallProgress.TabIndex = 4;
			// 
			// ProgressForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(382, 121);
			this.Controls.Add(this._overallProgress);
			this.Controls.Add(this.label2);
			this.Controls.Add(this._currentNameLbl);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._currentProgress);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ProgressForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Wellavan Afterburner Reporter";
			this.TopMost = true;
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ProgressForm_FormClosed);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ProgressForm_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
