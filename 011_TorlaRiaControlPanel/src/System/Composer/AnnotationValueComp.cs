using TorlaRiaControlPanel.Classes;

namespace System.Composer
{
    /// <summary>
    /// Base of a job-list row (RefParamWatcher), made for the rule core that lists the job.
    /// </summary>
    public class AnnotationValueComp
    {
        public AnnotationValueComp(IssuerDescriptorClass core)
        {
        }
    }
}
