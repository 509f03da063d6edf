/*
 * Builds the second-level test cells shown after a top-level test is picked, returning a fixed
 * array of options for each primary index that has sub-tests. The indices with cells (0, 1, 3 and
 * 5) are the same set that TestsViewModel.SelectPrimaryTest treats as having secondary options. So
 * that method sends the user to the secondary screen exactly when this method has cells to give.
 * Each call builds new option objects and reads the entitlement state at that moment, so the lock
 * flags are as current as the call.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using System;
using System.Collections.Generic;
namespace AFOQTTBASPrep.ViewModels
{
	public sealed class SecondaryTestSelectionViewModel
	{
		/// <summary>
		/// Opaque accent colours (alpha byte.MaxValue) handed out in list order: the first cell of
		/// a group gets Color1, the second Color2, and so on. They repeat the RGB values of the
		/// first four primary cells in TestSelectionViewModel.
		/// </summary>
		private static readonly global::Windows.UI.Color Color1 = global::Windows.UI.Color.FromArgb(byte.MaxValue, 68, 157, 209);
		private static readonly global::Windows.UI.Color Color2 = global::Windows.UI.Color.FromArgb(byte.MaxValue, 25, 43, 194);
		private static readonly global::Windows.UI.Color Color3 = global::Windows.UI.Color.FromArgb(byte.MaxValue, 21, 5, 120);
		private static readonly global::Windows.UI.Color Color4 = global::Windows.UI.Color.FromArgb(byte.MaxValue, 14, 14, 82);

		public IReadOnlyList<SecondaryTestSelectionCellOption> GetOptionsForPrimaryIndex(int primaryIndex)
		{
			// True only once entitlement is resolved and full access is missing, so while
			// resolution is still pending the cells come out unlocked. The same value is passed to
			// every option in every group.
			bool lockSpecial = EntitlementService.Instance.IsEntitlementResolved && !EntitlementService.Instance.HasFullAccess;
			switch (primaryIndex)
			{
				case 0: // Math
					return new SecondaryTestSelectionCellOption[]
					{
						new SecondaryTestSelectionCellOption("Math Knowledge", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color1, "ms-appx:///Assets/SyllabusIcons/math_icon_white.png", false, TestSubject.MathKnowledge, lockSpecial, true),
						new SecondaryTestSelectionCellOption("Arithmetic Reasoning", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color2, "ms-appx:///Assets/SyllabusIcons/arethmetic_white_icon.png", false, TestSubject.ArithmeticReasoning, lockSpecial, true),
					};
				case 1: // Reading
					return new SecondaryTestSelectionCellOption[]
					{
						new SecondaryTestSelectionCellOption("Word Knowledge", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color1, "ms-appx:///Assets/SyllabusIcons/word_knowledge_icon_white.png", false, TestSubject.WordKnowledge, lockSpecial, true),
						new SecondaryTestSelectionCellOption("Verbal Analogies", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color2, "ms-appx:///Assets/SyllabusIcons/verbal_analogies_icon_white.png", false, TestSubject.VerbalAnalogies, lockSpecial, true),
						new SecondaryTestSelectionCellOption("Table Reading", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color3, "ms-appx:///Assets/SyllabusIcons/table_reading_icon_white.png", false, TestSubject.TableReading, lockSpecial, true),
						new SecondaryTestSelectionCellOption("Reading Comprehension", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color4, "ms-appx:///Assets/SyllabusIcons/reading_icon_white.png", false, TestSubject.ReadingComprehension, lockSpecial, true),
					};
				case 3: // Aviation
					return new SecondaryTestSelectionCellOption[]
					{
						new SecondaryTestSelectionCellOption("Aviation Information", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color1, "ms-appx:///Assets/SyllabusIcons/aviation_information_icon_white.png", false, TestSubject.AviationInformation, lockSpecial, true),
						new SecondaryTestSelectionCellOption("Instrument Comprehension", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), Color2, "ms-appx:///Assets/SyllabusIcons/instrument_comprehension_icon_white.png", false, TestSubject.InstrumentComprehension, lockSpecial, true),
					};
				// TBAS cells pass a fully transparent colour (alpha 0) where the other groups pass
				// an accent colour. Their first colour differs per cell, and their image paths
				// come from a different asset folder than the icons above.
				case 5: // TBAS
					return new SecondaryTestSelectionCellOption[]
					{
						new SecondaryTestSelectionCellOption("Multitasking Simulator", global::Windows.UI.Color.FromArgb(255, 0, 0, 0), global::Windows.UI.Color.FromArgb(0, 0, 0, 0), "ms-appx:///Assets/Base Academic Assets/Syllabus/TBAS/mts_cell_logo_background_image.png", false, TestSubject.MTS, lockSpecial, true),
						new SecondaryTestSelectionCellOption("UAV Simulator", global::Windows.UI.Color.FromArgb(255, 0, 217, 0), global::Windows.UI.Color.FromArgb(0, 0, 0, 0), "ms-appx:///Assets/Base Academic Assets/Syllabus/TBAS/UAVCellBackgroundImage.png", false, TestSubject.UAV, lockSpecial, true),
						new SecondaryTestSelectionCellOption("Cockpit Simulator", global::Windows.UI.Color.FromArgb(255, 255, 255, 255), global::Windows.UI.Color.FromArgb(0, 0, 0, 0), "ms-appx:///Assets/Base Academic Assets/Syllabus/TBAS/Cockpit and Sky Background.png", false, TestSubject.RCS, lockSpecial, true),
					};
				// Indices 2 and 4 (Physical Science and Block Counting in the primary list) and
				// any out-of-range index get an empty list rather than an exception.
				// TestsViewModel sends those two primaries straight to a subject instead of this
				// screen.
				default:
					return Array.Empty<SecondaryTestSelectionCellOption>();
			}
		}
	}
}
