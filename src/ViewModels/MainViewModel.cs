using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.ViewModels
{
    /// <summary>
    /// ViewModel for the MainWindow that uses shared models for all navigation logic.
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        [ObservableProperty]
        private int currentNavigationIndex;

        /// <summary>
        /// The constructor sets this from index 0, and after that it only changes through the index
        /// change handler.
        /// </summary>
        [ObservableProperty]
        private ShellSectionModel currentSection;

        /// <summary>
        /// Gets the list of navigation options from shared models.
        /// Used by MainWindow to construct navigation menu items programmatically.
        /// </summary>
        public IReadOnlyList<NavigationOption> NavigationOptions => SharedModels.NavigationOptions;

        [ObservableProperty]
        private bool isNavigationVisible = true;

        public MainViewModel()
        {
            // Assigning 0 over the default 0 does not fire the changed handler, so the section is
            // set explicitly on the next line.
            CurrentNavigationIndex = 0;
            CurrentSection = SharedModels.GetSection(CurrentNavigationIndex);
        }

        /// <summary>
        /// Navigates to a specific navigation option.
        /// </summary>
        /// <param name="index">The index of the navigation option.</param>
        public void NavigateToOption(int index)
        {
            // The index is not range-checked here; it goes to SharedModels.GetSection through the
            // change handler.
            CurrentNavigationIndex = index;
        }

        /// <summary>
        /// Shows the navigation bar.
        /// </summary>
        public void ShowNavigationBar()
        {
            IsNavigationVisible = true;
        }

        /// <summary>
        /// Hides the navigation bar for focused experiences like tests and lesson viewer.
        /// </summary>
        public void HideNavigationBar()
        {
            // Calling ShowNavigationBar is the only way the bar becomes visible again.
            IsNavigationVisible = false;
        }

        /// <summary>
        /// Updates the current section when navigation index changes.
        /// </summary>
        partial void OnCurrentNavigationIndexChanged(int value)
        {
            // The shown section follows the index, so callers change the index rather than setting
            // CurrentSection directly.
            CurrentSection = SharedModels.GetSection(value);
        }
    }
}
