using System.Composer;
using System.Windows;
using TorlaRiaControlPanel.Classes;

namespace System.Watchers
{
    public class RefParamWatcher : AnnotationValueComp
    {
        public RefParamWatcher(IssuerDescriptorClass config)
            : base(config)
        {
        }
        public string DocumentFilename
        {
            get
            {
                return null;
            }
        }
        public string RuleSource_Display
        {
            get
            {
                return null;
            }
        }
        public string StartedAt
        {
            get
            {
                return null;
            }
        }
        public string Stage
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The cancel button is always shown for this row.
        /// </summary>
        public Visibility CancelBtn_Visibility
        {
            get
            {
                return Visibility.Visible;
            }
        }
    }
}
