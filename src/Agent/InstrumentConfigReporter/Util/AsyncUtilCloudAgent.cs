/*
 * Starts an action as a task without waiting and reports any exception through the supplied
 * callback.
 */
using System;
using System.Threading.Tasks;

namespace Agent.InstrumentConfigReporter.Util {
  public class AsyncUtilCloudAgent
  {
    public static void ExecuteAsync(Action action, Action<string,Exception,string,string> progressNotifyError, string eventSource, string actionDescription) {
      Task.Factory.StartNew(() => {
        try {
          // Exceptions never reach the caller; the callback gets the source, the exception, a
          // message built from the description, and null.
          action.Invoke();
        }
        catch (Exception e) {
          var errorMsg = "Error during ExecuteAsync. " + actionDescription + ". " + e.Message;
          progressNotifyError.Invoke(eventSource, e, errorMsg, null);
        }


      });
    }
  }
}
