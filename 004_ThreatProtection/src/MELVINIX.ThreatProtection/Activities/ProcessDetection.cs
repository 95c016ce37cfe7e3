using Tpservices;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// A process stopped by behaviour monitoring (advanced threat control, anti-exploit, anti-ransomware).
    /// <see cref="ThreatActivity.Source"/> and <see cref="ProcessPath"/> are the process image path.
    /// </summary>
    public abstract class ProcessDetection : ThreatActivity
    {
        public string ProcessPath => Source;
        public string CommandLine { get; private set; }

        protected override void LoadDetails(System.Collections.Generic.IDictionary<string, string> data)
        {
            base.LoadDetails(data);
            CommandLine = data.GetString(ActivityDataKeys.CommandLine);
        }
    }
}
