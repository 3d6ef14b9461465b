/*
 * Carries an operation's outcome: a success flag, a message and an untyped payload.
 */
namespace UpdaterV2.Models
{
    public class ResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Payload { get; set; }
    }
}
