/*
 * Closes the processes running from an install root so files there can be overwritten, and returns
 * a receipt saying whether the install may go on. It runs up to four rounds. Each round first
 * checks for cancellation, then calls the terminate callback, then asks the lookup callback which
 * process still runs. Success needs two empty lookups 200 ms apart, so a process that appears
 * again briefly is still caught. The first two overloads bind the real guards and Thread.Sleep.
 * The last overload takes every dependency, so waits and lookups can be injected.
 */
using System;
using System.Threading;

internal sealed class InstallProcessCloseReceipt {
    public bool Allowed { get; private set; }
    public string Code { get; private set; }
    public string UserMessage { get; private set; }
    public string LogLine { get; private set; }
    /// <summary>
    /// LogLine is built once from the allowed flag and code, so it always agrees with Allowed and
    /// Code.
    /// </summary>
    internal InstallProcessCloseReceipt(bool allowed,string code,string userMessage) { Allowed=allowed; Code=code; UserMessage=userMessage; LogLine="INSTALL_PROCESS_CLOSE status="+(allowed?"allowed":"rejected")+" code="+code; }
}

internal static class InstallOverwriteProcessGate {
    private const int CloseRounds=4;
    private const int SettleWaitMilliseconds=200;
    internal static InstallProcessCloseReceipt TryClose(string rootDir,string observedOwnedProcess,Action observeCancellation=null) { return TryClose(rootDir,observedOwnedProcess,InstallGuards.TerminateOwnedProcesses,InstallGuards.FindOwnedProcess,Thread.Sleep,observeCancellation); }
    internal static InstallProcessCloseReceipt TryClose(string rootDir,string observedOwnedProcess,Action<string> terminate,Func<string,string> findOwnedProcess) { return TryClose(rootDir,observedOwnedProcess,terminate,findOwnedProcess,Thread.Sleep,null); }
    /// <summary>
    /// If the process never goes away, terminate and lookup each run four times with three 200 ms
    /// waits between rounds. No wait follows the final round.
    /// </summary>
    internal static InstallProcessCloseReceipt TryClose(string rootDir,string observedOwnedProcess,Action<string> terminate,Func<string,string> findOwnedProcess,Action<int> wait,Action observeCancellation=null) {
        string owned=observedOwnedProcess;
        for(int round=0;round<CloseRounds;round++) {
            // The cancellation callback sits outside the try, so whatever it throws reaches the
            // caller instead of becoming a rejected receipt.
            if(observeCancellation!=null) observeCancellation();
            // Only an InvalidOperationException whose message is exactly
            // OWNED_VM_GRACEFUL_SHUTDOWN_UNAVAILABLE keeps that message as the code. Any other
            // InvalidOperationException gets the generic rejected code, and any other exception
            // becomes FAILED_ followed by the type name.
            try { terminate(rootDir); } catch(InvalidOperationException error) { return Rejected(error.Message=="OWNED_VM_GRACEFUL_SHUTDOWN_UNAVAILABLE"?error.Message:"INSTALL_PROCESS_CLOSE_REJECTED_InvalidOperationException",observedOwnedProcess); } catch(Exception error) { return Rejected("INSTALL_PROCESS_CLOSE_FAILED_"+error.GetType().Name,observedOwnedProcess); }
            owned=findOwnedProcess(rootDir);
            // A first empty lookup is not trusted alone: the code waits and looks again before
            // reporting success, which carries an empty user message.
            if(owned==null) { wait(SettleWaitMilliseconds); owned=findOwnedProcess(rootDir); if(owned==null) return new InstallProcessCloseReceipt(true,"INSTALL_PROCESS_CLOSE_OK",""); }
            if(round+1<CloseRounds) wait(SettleWaitMilliseconds);
        }
        // After the loop, the message names the last process the lookup found, not the one the
        // caller first observed.
        return Rejected("OWNED_PROCESS_STILL_RUNNING",owned);
    }
    /// <summary>
    /// The message tells the user to save inside the emulator, exit normally, close every emulator
    /// window and reinstall, and to restart the computer if it still fails. A null process name
    /// concatenates as empty text.
    /// </summary>
    private static InstallProcessCloseReceipt Rejected(string code,string observedOwnedProcess) { return new InstallProcessCloseReceipt(false,code,"无法安全关闭正在运行的 99 模拟器（"+observedOwnedProcess+"）。请在模拟器内完成保存并正常退出，确认所有 99 模拟器窗口都已关闭后，再重新安装；若仍提示，请重启电脑后重试。"); }
}
