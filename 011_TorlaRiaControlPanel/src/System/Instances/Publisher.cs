namespace System.Instances
{
    /// <summary>
    /// Base of a job-list row (TemplateThreadModel).
    /// </summary>
    public class Publisher
    {
    }
}
