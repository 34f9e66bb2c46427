/*
 * Mutable progress and result record that a Job reuses across runs and hands to its ShowProgress
 * and Finished handlers.
 */
using System;
namespace ComponentOwl.Core.Jobs {
 public class ShowProgressEventArgs : EventArgs {
 private long covered;
 public long Covered {
  get {
   return covered;
  }
  set {
   covered=value;
  }
 }
 private IJobData data;
 public IJobData Data {
  get {
   return this.data;
  }
  set {
   this.data=value;
  }
 }
 private string message;
 public string Message {
  get {
   return message;
  }
  set {
   message=value;
  }
 }
 public int Percentage {
  get {
   // A Total of 0 yields 0; otherwise the percentage uses integer division, e.g. Covered 50 of
   // Total 200 gives 5000/200 = 25.
   if (Total==0) return 0;
   return (int) (Covered*100/Total);
  }
 }
 private JobResult result;
 public JobResult Result {
  get {
   return result;
  }
  set {
   Checks.CheckNotNull(value,"result");
   result=value;
  }
 }
 private long total;
 public long Total {
  get {
   return total;
  }
  set {
   total=value;
  }
 }
 public ShowProgressEventArgs(string message,IJobData jobData) : this() {this.message=message;this.data=jobData;}
 public ShowProgressEventArgs() {Reset();}
 /// <summary>
 /// Total starts at 1 so that a fresh record reports 0%; Data is left as it is.
 /// </summary>
 public void Reset() {Covered=0;Total=1;Message=string.Empty;Result=new JobResult(JobResultType.Undefined);}
 }
}
