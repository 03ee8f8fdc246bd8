/*
 * Shows a wx progress dialog for HPI extraction or compression, driven by callbacks.
 * StartCompression picks the title, SetNumFiles opens the dialog sized for the file count, each
 * per-file CompressionProgress callback advances it by one, and EndCompression fills the final
 * step and disposes it. While locked, start, sizing and end calls are ignored, but per-file
 * updates still reach an open dialog.
 */
namespace HPIEdit
{
	using System;
	using wx;
	using HPIUtil.NET;
	
	public class CompressionProgress : IHpiUtilCallback {
		private const short ActionNone = 0;
		private const short ActionExtract = 1;
		private const short ActionCompress = 2;
		
		Window parent;
		ProgressDialog dialog;
		string title;
		int current_pos = 0;
		bool locked = false;
		short action = ActionNone;
		
		public CompressionProgress(Window parent) {
			this.parent = parent;
		}
		
		public void Lock() {
			locked = true;
		}
		
		public void Unlock() {
			locked = false;
		}
		
		public void EndCompression() {
			if (!locked)
	            if (dialog != null) {
					current_pos++;
	                dialog.Update(current_pos, "Done");
	                current_pos = 0;
	                action = ActionNone;
	                dialog.Hide();
					dialog.Dispose();
					dialog = null;
	            }
		}
		
		public void StartCompression(short action) {
			if (!locked) {
	            if (action == ActionExtract) {
	                title = "Extracting";
	                this.action = action;
	            }
	            if (action == ActionCompress) {
	                title = "Compressing";
	                this.action = action;
	            }
			}
		}
		
		void IHpiUtilCallback.CompressionProgress(string filename) {
	        if (dialog != null) {
				current_pos++;
	            dialog.Update(current_pos, title + " " + filename);
	        }
		}
		
		public void SetNumFiles(long numfiles) {
			if (!locked) {
				// The range is numfiles + 1 so the "Done" step in EndCompression fits; 3 files use
				// steps 1 to 3, then 4 at the end.
				dialog = new ProgressDialog(title, "Initializing", (int) numfiles + 1, parent, ProgressDialog.wxPD_AUTO_HIDE);
				dialog.Show();
				current_pos = 0;				
			}
		}
		
		public short Action {
			get {
				return action;
			}
		}
	}
}
