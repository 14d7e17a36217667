/*
 * View model, derived from Publisher, built from an AlgoProcessWriter that it does not keep. Its
 * four display strings all return null, and the cancel-button visibility reports Visible in every
 * case.
 */
using System.Windows;
using System.Writers;
using System.Instances;

namespace TorlaRiaControlPanel.Models
{
    public class TemplateThreadModel : Publisher
    {
        public TemplateThreadModel(AlgoProcessWriter key)
        {
        }

        public string DocumentFilename
        {
            get
            {
                // Done
                return null;
            }
        }

        public string RuleSource_Display
        {
            get 
            {
                // Done
                return null;
            }
        }

        public string StartedAt
        {
            get 
            {
                // Done
                return null;
            }
        }

        public string Stage
        {
            get 
            {
                // Done
                return null;
            }
        }

        /// <summary>
        /// Returns Visible whatever the stage, so a cancel button bound to this property stays
        /// shown.
        /// </summary>
        public Visibility CancelBtn_Visibility
        {
            get
            {
                // Done
                return Visibility.Visible;
            }
        }
    }
}
