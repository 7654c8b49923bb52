namespace VDAAssistant.CommonInterface
{
    /// <summary>
    /// One internal step of a check, as shown in its details.
    /// </summary>
    public class CheckStepResult
    {
        public string Name { get; set; }

        public string Result { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// What an automatic fix ran and how it ended.
    /// </summary>
    public class AutoFixResult
    {
        public FixStatus Status { get; set; }

        public string ResultMessage { get; set; }

        public string CommandForOutput { get; set; }
    }
}
