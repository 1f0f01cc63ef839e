/*
 * Code-behind for the review page; it only loads its XAML layout and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace ListwareForArcGis.Components.Personator
{
    /// <summary>
    /// Interaction logic for WizardPageReviewContent.xaml
    /// </summary>
    public partial class WizardPageReviewContent : UserControl
    {
        public WizardPageReviewContent()
        {
            InitializeComponent();
        }
    }
}
