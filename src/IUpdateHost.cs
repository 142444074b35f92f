/*
 * Declares the callbacks an updater uses to report status and progress, ask yes/no questions and
 * check for cancellation.
 */
namespace CyveRen {
    internal interface IUpdateHost {
        void Status(string text, int kind);
        void Progress(long done, long total, long sessionBytes, int activeDownloads, string checking);
        bool AskCloseGame(string names);
        bool ConfirmFresh(string dir, long needBytes, long freeBytes);
        bool Cancelled { get; }
    }
}
