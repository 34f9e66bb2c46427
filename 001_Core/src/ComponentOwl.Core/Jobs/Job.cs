/*
 * Runs a unit of work defined by a subclass's Run, either on the calling thread (Start) or on a
 * new thread (StartAsync). One shared ShowProgressEventArgs carries the input data, the progress
 * and the result. Started fires before Run, ShowProgress fires whenever the subclass reports, and
 * Finished fires once Run and Finish are done. Stopping goes through WaitToEnd, which sets
 * exitEvent: an async Run must poll CheckStop, which answers through threadAbortEvent, while a
 * sync run asks CheckStopEvent subscribers instead. A thread that does not react in time is
 * aborted.
 */
using System;
using System.Threading;
using System.Windows.Forms;
namespace ComponentOwl.Core.Jobs {
 public abstract class Job {
 #region  Constants 
 /// <summary>
 /// Poll slice in milliseconds for the message-pumping loop in WaitToEnd.
 /// </summary>
 private const int sleepTime=100;
 /// <summary>
 /// WaitToEnd uses this twice, as the cap on its polling loop and again as the Join timeout.
 /// </summary>
 private const int maxWaitingThreadCheck=5000;
 #endregion
 #region  Events 
 public event CheckStopDelegate CheckStopEvent;
 public event ShowProgressEventHandler ShowProgress;
 public event EventHandler Started;
 public event ShowProgressEventHandler Finished;
 #endregion
 #region  Properties 
 private bool canInterrupt=true;
 public bool CanInterrupt {
  get {
   return canInterrupt;
  }
  set {
   canInterrupt=value;
  }
 }
 private bool anyProcessing;
 public bool AnyProcessing {
  get {
   return anyProcessing;
  }
 }
 public bool IsRunning {
  get {
   return thread!=null && thread.IsAlive;
  }
 }
 private bool isSync;
 public bool IsSync {
  get {
   return isSync;
  }
 }
 private bool isBackground=false;
 public bool IsBackground {
  get {
   return isBackground;
  }
  set {
   isBackground=value;
  }
 }
 /// <summary>
 /// Set by WaitToEnd to ask an async run to stop; CheckStop polls it.
 /// </summary>
 private readonly ManualResetEvent exitEvent=new ManualResetEvent(false);
 /// <summary>
 /// Set by CheckStop once the async run has seen the stop request, so WaitToEnd can leave its loop
 /// early.
 /// </summary>
 private readonly ManualResetEvent threadAbortEvent=new ManualResetEvent(false);
 private ThreadPriority priority=ThreadPriority.Normal;
 public ThreadPriority Priority {
  get {
   return priority;
  }
  set {
   priority=value;
  }
 }
 /// <summary>
 /// True while Stop waits, so the worker's own Finished is suppressed and Stop raises a single
 /// Cancelled one instead.
 /// </summary>
 private bool stopping=false;
 private Thread thread;
 private readonly ShowProgressEventArgs eventArgs=new ShowProgressEventArgs();
 protected ShowProgressEventArgs EventArgs {
  get {
   return eventArgs;
  }
 }
 #endregion
 #region  Abstract-Methods 
 protected abstract void Run();
 #endregion
 #region  Constructor 
 protected Job() : this(new ShowProgressEventArgs()) {}
 protected Job(ShowProgressEventArgs e) {Checks.CheckNotNull(e,"eventArgs");eventArgs=e;}
 #endregion
 #region  Starting-Methods 
 public JobResult Start(IJobData inputData) {
  // A live job is stopped first, which raises Finished as Cancelled for the old run, or throws
  // JobException if CanInterrupt is false.
  if (this.thread!=null && this.thread.IsAlive) Stop();
  this.isSync=true;
  this.exitEvent.Reset();this.threadAbortEvent.Reset();
  EventArgs.Data=inputData;
  EventArgs.Result=new JobResult(JobResultType.Undefined);
  if (this.Started!=null) this.Started(this,System.EventArgs.Empty);
  // Runs on the caller's thread, so the result is final when this returns; the EventArgs.Reset
  // inside Run_Internal keeps Data but resets Result to Undefined.
  Run_Internal();
  return EventArgs.Result;
 }
 public void StartAsync(IJobData inputData) {
  if (this.thread!=null && this.thread.IsAlive) Stop();
  this.isSync=false;
  this.exitEvent.Reset();this.threadAbortEvent.Reset();
  EventArgs.Result=new JobResult(JobResultType.Undefined);
  EventArgs.Data=inputData;
  if (Started!=null) Started(this,System.EventArgs.Empty);
  // The result is only available through Finished or EventArgs after this thread ends.
  thread=new Thread(new ThreadStart(Run_Internal));
  thread.IsBackground=isBackground;           
  thread.Priority=priority;thread.Start();
 }
 #endregion
 #region  Stopping-Methods 
 public void Stop() {
  if (!CanInterrupt) throw new JobException("Job can't be interrupted !");
  stopping=true;
  // Finished is raised as Cancelled in every case, even if no thread was running or the wait ended
  // in an abort.
  try {WaitToEnd();}
  finally{stopping=false;EventArgs.Message=string.Empty;Raise_Finished(new JobResult(JobResultType.Cancelled,string.Empty));}
 }
 public bool WaitToEnd() {
  DateTime startTime=DateTime.Now;
  // With no live thread, exitEvent is not set and nothing is waited for.
  if (this.thread==null || !this.thread.IsAlive) return true;
  exitEvent.Set();
  TimeSpan delta=TimeSpan.MinValue;
  while (this.thread.IsAlive)
  {
   // Keep user interface in shape !
   Application.DoEvents();
   delta=DateTime.Now.Subtract(startTime);
   // Waits up to sleepTime for the job to acknowledge through CheckStop; the DoEvents call above
   // keeps a UI thread responsive between waits.
   if (WaitHandle.WaitAll(new ManualResetEvent[]{threadAbortEvent},sleepTime,true)) break;
   if (delta.TotalMilliseconds>maxWaitingThreadCheck) break;
  }
  if (!this.thread.IsAlive) return true;
  // Second grace period: a job that never calls CheckStop spends about 5000 ms in the loop plus up
  // to 5000 ms here, is then aborted, and false is returned.
  if (this.thread.Join(maxWaitingThreadCheck)) return true;
  this.thread.Abort();
  return false;
 }
 #endregion
 #region  Other Methods 
 protected bool CheckStop() {
  // A sync run executes on the caller's thread, so it asks CheckStopEvent; the value the delegate
  // invocation returns decides.
  if (isSync) {
   if (CheckStopEvent!=null && CheckStopEvent()) {
    EventArgs.Result=new JobResult(JobResultType.Cancelled,string.Empty);
    return true;
   }
  }
  else 
  {
   if (exitEvent.WaitOne(0,true)) {
    EventArgs.Result=new JobResult(JobResultType.Cancelled,string.Empty);
    threadAbortEvent.Set();
    return true;
   }
  }
  return false;
 }
 private void Raise_Finished(JobResult jobResult) {
  EventArgs.Result=jobResult;
  if (!stopping && Finished!=null) Finished(this,EventArgs);
 }
 private void Run_Internal() {
  this.anyProcessing=false;
  EventArgs.Reset();
  JobResult result;
  try {
   Run();
   // A Run that set no result counts as success; a Cancelled result set by CheckStop or by Run
   // itself is kept.
   if (EventArgs.Result.Type==JobResultType.Undefined) EventArgs.Result=new JobResult(JobResultType.Succeeded);
   result=EventArgs.Result;
  }
  catch(Exception ex) {result=new JobResult(ex);}
  finally {
   // Finish runs even when Run throws, and an exception in Finish replaces even a successful
   // result.
   try {Finish();}
   catch(Exception ex) {result=new JobResult(ex);}
  }
  // Suppressed while Stop is waiting.
  Raise_Finished(result);
 }
 protected virtual void Finish() {}
 protected void PerformShowProgress() {if (ShowProgress!=null) ShowProgress(this,EventArgs);}
 protected void PerformShowProgress(long covered,long total) {EventArgs.Covered=covered;EventArgs.Total=total;if (ShowProgress!=null) ShowProgress(this,EventArgs);}
 protected void PerformShowProgress(string message) {EventArgs.Message=message;if (ShowProgress!=null) ShowProgress(this,EventArgs);}
 protected void PerformShowProgress(long covered,long total,string message) {EventArgs.Covered=covered;EventArgs.Total=total;EventArgs.Message=message;if (ShowProgress!=null) ShowProgress(this,EventArgs);}
 protected void SetAnyProcessing() {this.anyProcessing=true;}
 #endregion
 }
}
