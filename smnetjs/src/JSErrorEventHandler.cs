/*
 * Managed signature of JSRuntime.OnScriptError, giving handlers the script, message text and error
 * report.
 */
namespace smnetjs
{
    public delegate void JSErrorEventHandler (JSScript script, string msg, JS.JSErrorReport report);
}
