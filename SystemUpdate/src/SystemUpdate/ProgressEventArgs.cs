/*
 * Carries one progress report from DownloadFrom: the stage, a percentage from 0 to 100 and a text
 * message.
 */
using System;


namespace SystemUpdate
{
    /// <summary>
    /// Step1 is the platform check, Step2 the version check, Step3 the download, Step4
    /// decompression, and Finish ends a run with a success or failure text.
    /// </summary>
    public enum StepNum { Step1, Step2, Step3, Step4, Finish, Error }

    public class ProgressEventArgs: EventArgs
    {
        private StepNum step;
        private int progress;
        private string message;

        public ProgressEventArgs(StepNum _step, int prog, string msg):base()
        {
            step = _step;
            progress = prog;
            message = msg;
        }

        public StepNum Step {
            get {
                return step;
            } 
            set {
                step = value;
            } 
        }

        public int Progress {
            get {
                return progress;
            } 
            set {
                progress = value;
            } 
        }

        public string Message {
            get {
                return message;
            } 
            set {
                message = value;
            } 
        }

    }
}
