/*
 * Contract for a sink that receives one log message string per call.
 */
namespace keymanagerScep
{
    interface ILog
    {
        void Output(string message);
    }
}
