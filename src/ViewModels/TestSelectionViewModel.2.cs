/*
 * Builds the six top-level test cells; their positions in the list are the primary indices used by
 * SecondaryTestSelectionViewModel and TestsViewModel. RefreshLockState replaces the whole
 * TestCellOptions list and is run once by the constructor. The class raises no change
 * notification, so callers must re-read the list after calling it again.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using System;
using System.Collections.Generic;
namespace AFOQTTBASPrep.ViewModels
{
	public sealed class TestSelectionViewModel
	{
		/// <summary>
		/// Starts as an empty array rather than null, and is only ever replaced whole by
		/// RefreshLockState.
		/// </summary>
		public IReadOnlyList<TestCellOption> TestCellOptions { get; private set; } = Array.Empty<TestCellOption>();

		public TestSelectionViewModel()
		{
			RefreshLockState();
		}

		public void RefreshLockState()
		{
			// Only Physical Science (index 2) and Block Counting (index 4) are marked as needing
			// full access, and only they take this flag. It is true only when entitlement is
			// resolved and full access is missing.
			bool lockSpecial = EntitlementService.Instance.IsEntitlementResolved && !EntitlementService.Instance.HasFullAccess;
			TestCellOptions = new TestCellOption[]
			{
				CreateOption(title: "Math", backgroundColor: global::Windows.UI.Color.FromArgb(255, 68, 157, 209), iconImagePath: "ms-appx:///Assets/SyllabusIcons/math_icon_white.png", requiresFullAccess: false, isLocked: false),
				CreateOption(title: "Reading", backgroundColor: global::Windows.UI.Color.FromArgb(255, 25, 43, 194), iconImagePath: "ms-appx:///Assets/SyllabusIcons/reading_icon_white.png", requiresFullAccess: false, isLocked: false),
				CreateOption(title: "Physical Science", backgroundColor: global::Windows.UI.Color.FromArgb(255, 21, 5, 120), iconImagePath: "ms-appx:///Assets/SyllabusIcons/science_icon_white.png", requiresFullAccess: true, isLocked: lockSpecial),
				CreateOption(title: "Aviation", backgroundColor: global::Windows.UI.Color.FromArgb(255, 14, 14, 82), iconImagePath: "ms-appx:///Assets/SyllabusIcons/aviation_icon_white.png", requiresFullAccess: false, isLocked: false),
				CreateOption(title: "Block Counting", backgroundColor: global::Windows.UI.Color.FromArgb(255, 68, 157, 209), iconImagePath: "ms-appx:///Assets/SyllabusIcons/block_counting_icon_white.png", requiresFullAccess: true, isLocked: lockSpecial),
				CreateOption(title: "TBAS", backgroundColor: global::Windows.UI.Color.FromArgb(255, 25, 43, 194), iconImagePath: "ms-appx:///Assets/SyllabusIcons/tbas_icon_white.png", requiresFullAccess: false, isLocked: false)
			};
		}

		/// <summary>
		/// The two flags are forwarded to TestCellOption as isLocked then requiresFullAccess, the
		/// reverse of this method's own parameter order, so any edit must follow the constructor's
		/// order.
		/// </summary>
		private static TestCellOption CreateOption(string title, global::Windows.UI.Color backgroundColor, string iconImagePath, bool requiresFullAccess = false, bool isLocked = false)
		{
			return new TestCellOption(title, backgroundColor, iconImagePath, isLocked, requiresFullAccess);
		}
	}
}
