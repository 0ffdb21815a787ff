/*
 * Starts git as a hidden child process with prompts, pagers and editors turned off, and returns a
 * GitResult through a task that a background worker completes after the process ends. Run picks
 * one of three ways to read output: copy stdout to a file when outFile is set, forward each line
 * to onLine when a callback is given, or read each whole stream otherwise. Stop may be called from
 * another thread while that worker waits. It sets a flag that the worker reads, and it ends the
 * process through its job object when one exists. The fields p and job hold only the latest Run's
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.Versions {
  // ---------------------------------------------------------------
  //  One git command, run as a child process
  //
  //  Every detail that matters is settled here, with what failing
  //  once cost us:
  //   - stdin / stdout / stderr are redirected, and stdin is CLOSED
  //     -- inherited stdin lets git read from our console and hang;
  //   - a git that wants a credential is refused
  //     (GIT_TERMINAL_PROMPT=0) rather than waiting for one;
  //   - output is read while the process still runs, so a large one
  //     cannot fill the pipe and stall it;
  //   - a timeout kills the WHOLE process, and a run can be stopped
  //     from another thread (a pull that would take too long);
  //   - the output is always drained: reading after Kill gets
  //     nothing back.
  // ---------------------------------------------------------------
  internal sealed class GitRun {
    private Process p;
    /// <summary>
    /// Volatile because Stop writes it from another thread while the background worker in Run reads
    /// it.
    /// </summary>
    private volatile bool stopped;
    /// <summary>
    /// Read when Run starts, so it only affects runs started after it is set.
    /// </summary>
    public bool NoLocks;

    // Each child is put in a job object of its own, so that Stop()
    // ends it together with the helpers it started (mainly
    // git-remote-http*.exe).  The handle is closed once the run is over.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll")]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")]
    private static extern bool TerminateJobObject(IntPtr job, uint exitCode);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public bool Running {
      // Any exception here, such as one from a process that was already disposed, reports the
      // process as not running.
      get { try { return p !=null && !p.HasExited; } catch (Exception) { return false; } }
    }

    public void Stop() {
      stopped=true;
      try {
        // When no job object exists, only git itself is killed, so any helpers it started are left
        // running.
        if (job !=IntPtr.Zero) TerminateJobObject(job, 1);
        else if (p !=null && !p.HasExited) p.Kill();
      } catch (Exception) {}
    }

    // outFile, if given, receives stdout instead of it being kept in
    // memory.
    public Task<GitResult> Run(string cwd, IList<string> args, string stdin=null,
                               int timeoutMs=10000, Action<string, bool> onLine=null, string outFile=null) {
      var r=new GitResult();
      var exe=Git.Exe;
      // A missing executable returns a result that has already completed, so callers handle
      // NotStarted the same way as a start that failed.
      if (exe==null) { r.NotStarted=true; r.Err="git was not found on this PC"; return Task.FromResult(r); }

      var psi=new ProcessStartInfo(exe, string.Join(" ", args.Select(Git.Quote))){
        UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=cwd,
        RedirectStandardOutput=true, RedirectStandardError=true, RedirectStandardInput=true,
        StandardOutputEncoding  = new UTF8Encoding(false),
        StandardErrorEncoding   = new UTF8Encoding(false)
      };
      // never let git read messages for us or wait for a credential
      psi.EnvironmentVariables["GIT_TERMINAL_PROMPT"]="0";
      // nobody reads git's pager, so it can only hang us: `cat`
      // prints through with no paging.
      psi.EnvironmentVariables["GIT_PAGER"]="cat";
      psi.EnvironmentVariables["PAGER"]="cat";
      // git may open an editor for a message; `:` is an editor that
      // does nothing, so the message git prepared is taken as it is.
      // SEQUENCE_EDITOR serves `rebase -i` alone.
      psi.EnvironmentVariables["GIT_EDITOR"]=":";
      psi.EnvironmentVariables["GIT_SEQUENCE_EDITOR"]=":";
      psi.EnvironmentVariables["GIT_MERGE_AUTOEDIT"]="no";
      // a UTF-8 locale, matching the UTF-8 the output is decoded with
      psi.EnvironmentVariables["LC_ALL"]="C.UTF-8";
      // With optional locks off, commands such as status skip lock-taking extras, so they do not
      // compete with other git processes for the index.
      if (NoLocks) psi.EnvironmentVariables["GIT_OPTIONAL_LOCKS"]="0";

      stopped=false;
      var done=new TaskCompletionSource<GitResult>();
      var o=new StringBuilder(); var e=new StringBuilder();
      try {
        p=new Process(){StartInfo=psi, EnableRaisingEvents=true};
        if (!p.Start()) { r.NotStarted=true; r.Err="git did not start"; return Task.FromResult(r); }
        try {
          // If creating the job fails, job stays zero and Stop falls back to Process.Kill.
          job=CreateJobObject(IntPtr.Zero, null);
          if (job != IntPtr.Zero) AssignProcessToJobObject(job, p.Handle);
        } catch (Exception) {
          job=IntPtr.Zero;
        }
      } catch (Exception ex1) { r.NotStarted=true; r.Err="git did not start: "+ex1.Message; return Task.FromResult(r); }

      Task<string> outText=null, errText=null;
      Task outCopy=null;
      if (outFile != null) {
        // stdout goes straight into the file, never held in memory
        outCopy=Task.Run(() => { using (FileStream fs=File.Create(outFile)) p.StandardOutput.BaseStream.CopyTo(fs); });
        errText=p.StandardError.ReadToEndAsync();
      }
      else if (onLine != null) {
        // Events arrive on pool threads, so each buffer is locked here and again when it is read
        // at the end. The flag passed to onLine is false for stdout and true for stderr.
        p.OutputDataReceived+=(s,a)=>{ if(a.Data!=null){ lock(o) o.Append(a.Data).Append('\n'); onLine(a.Data,false);} };
        p.ErrorDataReceived +=(s,a)=>{ if(a.Data!=null){ lock(e) e.Append(a.Data).Append('\n'); onLine(a.Data,true);} };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
      } else {
        outText=p.StandardOutput.ReadToEndAsync();
        errText=p.StandardError.ReadToEndAsync();
      }
      // stdin goes as UTF-8 bytes, as StandardInput writes in the console's code page
      try { if (stdin != null) { byte[] b=new UTF8Encoding(false).GetBytes(stdin); p.StandardInput.BaseStream.Write(b, 0, b.Length); }
            p.StandardInput.Close(); } catch (Exception) {}   // ALWAYS close: git must not wait on a redirected stdin

      Task.Run(async () => {
        // A timeout of zero or less waits with no limit.
        bool finished=await Task.Run(()=> timeoutMs>0 ? p.WaitForExit(timeoutMs) : WaitAll());
        // After a timeout, the worker kills the process and waits up to five more seconds.
        // Otherwise the parameterless wait also lets the asynchronous line readers reach the end
        // of their streams before the buffers are read.
        if (!finished) { r.TimedOut=true; Stop(); p.WaitForExit(5000); }
        else           p.WaitForExit();
        try { r.Exit=p.ExitCode; } catch (Exception) {}
        if (outCopy != null) {
          try { await outCopy; }
          // a failed copy leaves the caller holding a failed result
          catch (Exception ex) { r.Exit=r.Exit==0 ? -1 : r.Exit;
                                 r.Err= ex.Message + "\n"; }
          r.Err+= await errText;
        }
        else if (outText != null) { r.Out=await outText; r.Err=await errText; }
        else { lock (o) r.Out=o.ToString(); lock (e) r.Err=e.ToString(); }
        // A timeout also calls Stop and sets the flag, so Stopped is true only when another caller
        // stopped the run.
        r.Stopped = stopped && !r.TimedOut;
        // The handle is cleared so that a later Stop does not use a job that has been closed.
        try { if (job != IntPtr.Zero) CloseHandle(job); job=IntPtr.Zero; } catch (Exception) {}
        p.Dispose();
        done.TrySetResult(r);
      });
      return done.Task;
    }

    private nint job = IntPtr.Zero;
    private bool WaitAll() { p.WaitForExit(); return true; }
  }
}
