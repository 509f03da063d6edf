namespace AFOQTTBASPrep.AFOQTTBASPrep_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
		private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
		{
			XamlMember xamlMember = null;
			switch (longMemberName)
			{
				
				case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
					xamlMember = new XamlMember(this, "UseCompactResources", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_0_XamlControlsResources_UseCompactResources;
					xamlMember.Setter = set_0_XamlControlsResources_UseCompactResources;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.FractionControl.Numerator":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.FractionControl");
					xamlMember = new XamlMember(this, "Numerator", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_1_FractionControl_Numerator;
					xamlMember.Setter = set_1_FractionControl_Numerator;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.FractionControl.Denominator":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.FractionControl");
					xamlMember = new XamlMember(this, "Denominator", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_2_FractionControl_Denominator;
					xamlMember.Setter = set_2_FractionControl_Denominator;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.FractionControl.BaseFontSize":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.FractionControl");
					xamlMember = new XamlMember(this, "BaseFontSize", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_3_FractionControl_BaseFontSize;
					xamlMember.Setter = set_3_FractionControl_BaseFontSize;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.FractionControl.TextScaleFactor":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.FractionControl");
					xamlMember = new XamlMember(this, "TextScaleFactor", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_4_FractionControl_TextScaleFactor;
					xamlMember.Setter = set_4_FractionControl_TextScaleFactor;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.FractionControl.FractionIdentifier":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.FractionControl");
					xamlMember = new XamlMember(this, "FractionIdentifier", "String");
					xamlMember.Getter = get_5_FractionControl_FractionIdentifier;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MathExpressionControl.MathExpression":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MathExpressionControl");
					xamlMember = new XamlMember(this, "MathExpression", "AFOQTTBASPrep.Extensions.Math.MathExpression");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_6_MathExpressionControl_MathExpression;
					xamlMember.Setter = set_6_MathExpressionControl_MathExpression;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MathExpressionControl.BaseFontSize":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MathExpressionControl");
					xamlMember = new XamlMember(this, "BaseFontSize", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_7_MathExpressionControl_BaseFontSize;
					xamlMember.Setter = set_7_MathExpressionControl_BaseFontSize;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MathExpressionControl.TextScaleFactor":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MathExpressionControl");
					xamlMember = new XamlMember(this, "TextScaleFactor", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_8_MathExpressionControl_TextScaleFactor;
					xamlMember.Setter = set_8_MathExpressionControl_TextScaleFactor;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.Elements":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "Elements", "String[][]");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_9_MatrixControl_Elements;
					xamlMember.Setter = set_9_MatrixControl_Elements;
					break;
				}
				
				case "System.Array.IsFixedSize":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("System.Array");
					xamlMember = new XamlMember(this, "IsFixedSize", "Boolean");
					xamlMember.Getter = get_10_Array_IsFixedSize;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "System.Array.IsReadOnly":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("System.Array");
					xamlMember = new XamlMember(this, "IsReadOnly", "Boolean");
					xamlMember.Getter = get_11_Array_IsReadOnly;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "System.Array.IsSynchronized":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("System.Array");
					xamlMember = new XamlMember(this, "IsSynchronized", "Boolean");
					xamlMember.Getter = get_12_Array_IsSynchronized;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "System.Array.Length":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("System.Array");
					xamlMember = new XamlMember(this, "Length", "Int32");
					xamlMember.Getter = get_13_Array_Length;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "System.Array.LongLength":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("System.Array");
					xamlMember = new XamlMember(this, "LongLength", "Int64");
					xamlMember.Getter = get_14_Array_LongLength;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "System.Array.Rank":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("System.Array");
					xamlMember = new XamlMember(this, "Rank", "Int32");
					xamlMember.Getter = get_15_Array_Rank;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "System.Array.SyncRoot":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("System.Array");
					xamlMember = new XamlMember(this, "SyncRoot", "Object");
					xamlMember.Getter = get_16_Array_SyncRoot;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.BaseFontSize":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "BaseFontSize", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_17_MatrixControl_BaseFontSize;
					xamlMember.Setter = set_17_MatrixControl_BaseFontSize;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.TextScaleFactor":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "TextScaleFactor", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_18_MatrixControl_TextScaleFactor;
					xamlMember.Setter = set_18_MatrixControl_TextScaleFactor;
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.Dimensions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "Dimensions", "String");
					xamlMember.Getter = get_19_MatrixControl_Dimensions;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.AccessibleDescription":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "AccessibleDescription", "String");
					xamlMember.Getter = get_20_MatrixControl_AccessibleDescription;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.RequiredFitScale":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "RequiredFitScale", "Double");
					xamlMember.Getter = get_21_MatrixControl_RequiredFitScale;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.RenderedFontSize":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "RenderedFontSize", "Double");
					xamlMember.Getter = get_22_MatrixControl_RenderedFontSize;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Extensions.Math.MatrixControl.ContentScale":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Extensions.Math.MatrixControl");
					xamlMember = new XamlMember(this, "ContentScale", "Double");
					xamlMember.Getter = get_23_MatrixControl_ContentScale;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Account.AccountView.UseOnboardingAuthLayout":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Account.AccountView");
					xamlMember = new XamlMember(this, "UseOnboardingAuthLayout", "Boolean");
					xamlMember.Getter = get_24_AccountView_UseOnboardingAuthLayout;
					xamlMember.Setter = set_24_AccountView_UseOnboardingAuthLayout;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SyllabusView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SyllabusView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.MainViewModel");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_25_SyllabusView_ViewModel;
					xamlMember.Setter = set_25_SyllabusView_ViewModel;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SyllabusView.SyllabusViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SyllabusView");
					xamlMember = new XamlMember(this, "SyllabusViewModel", "AFOQTTBASPrep.ViewModels.SyllabusViewModel");
					xamlMember.Getter = get_26_SyllabusView_SyllabusViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.LessonSelectionView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.LessonSelectionView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.LessonSelectionViewModel");
					xamlMember.Getter = get_27_LessonSelectionView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.LessonView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.LessonView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.LessonViewModel");
					xamlMember.Getter = get_28_LessonView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FlashcardSelection.FlashcardCellOptions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FlashcardSelection");
					xamlMember = new XamlMember(this, "FlashcardCellOptions", "System.Collections.Generic.IReadOnlyList`1<AFOQTTBASPrep.Models.FlashcardCellOption>");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_29_FlashcardSelection_FlashcardCellOptions;
					xamlMember.Setter = set_29_FlashcardSelection_FlashcardCellOptions;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FlashcardSelection.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FlashcardSelection");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.FlashcardSelectionViewModel");
					xamlMember.Getter = get_30_FlashcardSelection_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestsView.IsFullTbasEntryInFlight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestsView");
					xamlMember = new XamlMember(this, "IsFullTbasEntryInFlight", "Boolean");
					xamlMember.Getter = get_31_TestsView_IsFullTbasEntryInFlight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestsView.IsFullAfoqtEntryInFlight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestsView");
					xamlMember = new XamlMember(this, "IsFullAfoqtEntryInFlight", "Boolean");
					xamlMember.Getter = get_32_TestsView_IsFullAfoqtEntryInFlight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestsView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestsView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.TestsViewModel");
					xamlMember.Getter = get_33_TestsView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UserProgressView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UserProgressView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.UserProgressViewModel");
					xamlMember.Getter = get_34_UserProgressView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.MainWindow.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.MainWindow");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.MainViewModel");
					xamlMember.Getter = get_35_MainWindow_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "Content", "Object");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_36_InfoBar_Content;
					xamlMember.Setter = set_36_InfoBar_Content;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "IsOpen", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_37_InfoBar_IsOpen;
					xamlMember.Setter = set_37_InfoBar_IsOpen;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "IsClosable", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_38_InfoBar_IsClosable;
					xamlMember.Setter = set_38_InfoBar_IsClosable;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_39_InfoBar_Severity;
					xamlMember.Setter = set_39_InfoBar_Severity;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_40_InfoBar_ActionButton;
					xamlMember.Setter = set_40_InfoBar_ActionButton;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_41_InfoBar_CloseButtonCommand;
					xamlMember.Setter = set_41_InfoBar_CloseButtonCommand;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "CloseButtonCommandParameter", "Object");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_42_InfoBar_CloseButtonCommandParameter;
					xamlMember.Setter = set_42_InfoBar_CloseButtonCommandParameter;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_43_InfoBar_CloseButtonStyle;
					xamlMember.Setter = set_43_InfoBar_CloseButtonStyle;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_44_InfoBar_ContentTemplate;
					xamlMember.Setter = set_44_InfoBar_ContentTemplate;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_45_InfoBar_IconSource;
					xamlMember.Setter = set_45_InfoBar_IconSource;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "IsIconVisible", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_46_InfoBar_IsIconVisible;
					xamlMember.Setter = set_46_InfoBar_IsIconVisible;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "Message", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_47_InfoBar_Message;
					xamlMember.Setter = set_47_InfoBar_Message;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_48_InfoBar_TemplateSettings;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
					xamlMember = new XamlMember(this, "Title", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_49_InfoBar_Title;
					xamlMember.Setter = set_49_InfoBar_Title;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
					xamlMember = new XamlMember(this, "IsActive", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_50_ProgressRing_IsActive;
					xamlMember.Setter = set_50_ProgressRing_IsActive;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
					xamlMember = new XamlMember(this, "IsIndeterminate", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_51_ProgressRing_IsIndeterminate;
					xamlMember.Setter = set_51_ProgressRing_IsIndeterminate;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
					xamlMember = new XamlMember(this, "Maximum", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_52_ProgressRing_Maximum;
					xamlMember.Setter = set_52_ProgressRing_Maximum;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
					xamlMember = new XamlMember(this, "Minimum", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_53_ProgressRing_Minimum;
					xamlMember.Setter = set_53_ProgressRing_Minimum;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
					xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
					xamlMember.Getter = get_54_ProgressRing_TemplateSettings;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
					xamlMember = new XamlMember(this, "Value", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_55_ProgressRing_Value;
					xamlMember.Setter = set_55_ProgressRing_Value;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Account.AccountSettingsView.CurrentGuestAuthMode":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Account.AccountSettingsView");
					xamlMember = new XamlMember(this, "CurrentGuestAuthMode", "AFOQTTBASPrep.Views.Account.AccountSettingsView.GuestAuthMode");
					xamlMember.Getter = get_56_AccountSettingsView_CurrentGuestAuthMode;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Account.AccountSettingsView.UseOnboardingAuthLayout":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Account.AccountSettingsView");
					xamlMember = new XamlMember(this, "UseOnboardingAuthLayout", "Boolean");
					xamlMember.Getter = get_57_AccountSettingsView_UseOnboardingAuthLayout;
					xamlMember.Setter = set_57_AccountSettingsView_UseOnboardingAuthLayout;
					break;
				}
				
				case "AFOQTTBASPrep.Views.AnswerCellControl.AnswerText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.AnswerCellControl");
					xamlMember = new XamlMember(this, "AnswerText", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_58_AnswerCellControl_AnswerText;
					xamlMember.Setter = set_58_AnswerCellControl_AnswerText;
					break;
				}
				
				case "AFOQTTBASPrep.Views.AnswerCellControl.AnswerData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.AnswerCellControl");
					xamlMember = new XamlMember(this, "AnswerData", "AFOQTTBASPrep.Models.ReviewQuestionAnswer");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_59_AnswerCellControl_AnswerData;
					xamlMember.Setter = set_59_AnswerCellControl_AnswerData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.AnswerCellControl.State":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.AnswerCellControl");
					xamlMember = new XamlMember(this, "State", "AFOQTTBASPrep.Views.AnswerUIVisualState");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_60_AnswerCellControl_State;
					xamlMember.Setter = set_60_AnswerCellControl_State;
					break;
				}
				
				case "AFOQTTBASPrep.Views.AnswerCellControl.AnswerId":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.AnswerCellControl");
					xamlMember = new XamlMember(this, "AnswerId", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_61_AnswerCellControl_AnswerId;
					xamlMember.Setter = set_61_AnswerCellControl_AnswerId;
					break;
				}
				
				case "AFOQTTBASPrep.Views.AnswerCellControl.IsCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.AnswerCellControl");
					xamlMember = new XamlMember(this, "IsCorrect", "Boolean");
					xamlMember.Getter = get_62_AnswerCellControl_IsCorrect;
					xamlMember.Setter = set_62_AnswerCellControl_IsCorrect;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
					xamlMember = new XamlMember(this, "IsIndeterminate", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_63_ProgressBar_IsIndeterminate;
					xamlMember.Setter = set_63_ProgressBar_IsIndeterminate;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
					xamlMember = new XamlMember(this, "ShowError", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_64_ProgressBar_ShowError;
					xamlMember.Setter = set_64_ProgressBar_ShowError;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
					xamlMember = new XamlMember(this, "ShowPaused", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_65_ProgressBar_ShowPaused;
					xamlMember.Setter = set_65_ProgressBar_ShowPaused;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
					xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
					xamlMember.Getter = get_66_ProgressBar_TemplateSettings;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.CloudView.CloudType":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.CloudView");
					xamlMember = new XamlMember(this, "CloudType", "AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_67_CloudView_CloudType;
					xamlMember.Setter = set_67_CloudView_CloudType;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.CloudView.CloudSize":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.CloudView");
					xamlMember = new XamlMember(this, "CloudSize", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_68_CloudView_CloudSize;
					xamlMember.Setter = set_68_CloudView_CloudSize;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.CloudView.CloudLayer":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.CloudView");
					xamlMember = new XamlMember(this, "CloudLayer", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_69_CloudView_CloudLayer;
					xamlMember.Setter = set_69_CloudView_CloudLayer;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView.DidInstallContentSuccessfully":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView");
					xamlMember = new XamlMember(this, "DidInstallContentSuccessfully", "Boolean");
					xamlMember.Getter = get_70_ContentUpdatePromptView_DidInstallContentSuccessfully;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView.WasSkipped":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView");
					xamlMember = new XamlMember(this, "WasSkipped", "Boolean");
					xamlMember.Getter = get_71_ContentUpdatePromptView_WasSkipped;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.TotalExpectedQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "TotalExpectedQuestions", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_72_DifficultyProgressBarMulti_TotalExpectedQuestions;
					xamlMember.Setter = set_72_DifficultyProgressBarMulti_TotalExpectedQuestions;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "EasyCorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_73_DifficultyProgressBarMulti_EasyCorrect;
					xamlMember.Setter = set_73_DifficultyProgressBarMulti_EasyCorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "EasyIncorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_74_DifficultyProgressBarMulti_EasyIncorrect;
					xamlMember.Setter = set_74_DifficultyProgressBarMulti_EasyIncorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "ModerateCorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_75_DifficultyProgressBarMulti_ModerateCorrect;
					xamlMember.Setter = set_75_DifficultyProgressBarMulti_ModerateCorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "ModerateIncorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_76_DifficultyProgressBarMulti_ModerateIncorrect;
					xamlMember.Setter = set_76_DifficultyProgressBarMulti_ModerateIncorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "HardCorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_77_DifficultyProgressBarMulti_HardCorrect;
					xamlMember.Setter = set_77_DifficultyProgressBarMulti_HardCorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "HardIncorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_78_DifficultyProgressBarMulti_HardIncorrect;
					xamlMember.Setter = set_78_DifficultyProgressBarMulti_HardIncorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "VeryHardCorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_79_DifficultyProgressBarMulti_VeryHardCorrect;
					xamlMember.Setter = set_79_DifficultyProgressBarMulti_VeryHardCorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "VeryHardIncorrect", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_80_DifficultyProgressBarMulti_VeryHardIncorrect;
					xamlMember.Setter = set_80_DifficultyProgressBarMulti_VeryHardIncorrect;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyCorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "EasyCorrectHeight", "Double");
					xamlMember.Getter = get_81_DifficultyProgressBarMulti_EasyCorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyIncorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "EasyIncorrectHeight", "Double");
					xamlMember.Getter = get_82_DifficultyProgressBarMulti_EasyIncorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyCorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "EasyCorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_83_DifficultyProgressBarMulti_EasyCorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyIncorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "EasyIncorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_84_DifficultyProgressBarMulti_EasyIncorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateCorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "ModerateCorrectHeight", "Double");
					xamlMember.Getter = get_85_DifficultyProgressBarMulti_ModerateCorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateIncorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "ModerateIncorrectHeight", "Double");
					xamlMember.Getter = get_86_DifficultyProgressBarMulti_ModerateIncorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateCorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "ModerateCorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_87_DifficultyProgressBarMulti_ModerateCorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateIncorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "ModerateIncorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_88_DifficultyProgressBarMulti_ModerateIncorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardCorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "HardCorrectHeight", "Double");
					xamlMember.Getter = get_89_DifficultyProgressBarMulti_HardCorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardIncorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "HardIncorrectHeight", "Double");
					xamlMember.Getter = get_90_DifficultyProgressBarMulti_HardIncorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardCorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "HardCorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_91_DifficultyProgressBarMulti_HardCorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardIncorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "HardIncorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_92_DifficultyProgressBarMulti_HardIncorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardCorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "VeryHardCorrectHeight", "Double");
					xamlMember.Getter = get_93_DifficultyProgressBarMulti_VeryHardCorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardIncorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "VeryHardIncorrectHeight", "Double");
					xamlMember.Getter = get_94_DifficultyProgressBarMulti_VeryHardIncorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardCorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "VeryHardCorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_95_DifficultyProgressBarMulti_VeryHardCorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardIncorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti");
					xamlMember = new XamlMember(this, "VeryHardIncorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_96_DifficultyProgressBarMulti_VeryHardIncorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.TotalQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "TotalQuestions", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_97_DifficultyProgressBarSingle_TotalQuestions;
					xamlMember.Setter = set_97_DifficultyProgressBarSingle_TotalQuestions;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.CorrectQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "CorrectQuestions", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_98_DifficultyProgressBarSingle_CorrectQuestions;
					xamlMember.Setter = set_98_DifficultyProgressBarSingle_CorrectQuestions;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.IncorrectQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "IncorrectQuestions", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_99_DifficultyProgressBarSingle_IncorrectQuestions;
					xamlMember.Setter = set_99_DifficultyProgressBarSingle_IncorrectQuestions;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.DifficultyTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "DifficultyTitle", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_100_DifficultyProgressBarSingle_DifficultyTitle;
					xamlMember.Setter = set_100_DifficultyProgressBarSingle_DifficultyTitle;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.CorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "CorrectHeight", "Double");
					xamlMember.Getter = get_101_DifficultyProgressBarSingle_CorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.IncorrectHeight":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "IncorrectHeight", "Double");
					xamlMember.Getter = get_102_DifficultyProgressBarSingle_IncorrectHeight;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.CorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "CorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_103_DifficultyProgressBarSingle_CorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.IncorrectVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle");
					xamlMember = new XamlMember(this, "IncorrectVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_104_DifficultyProgressBarSingle_IncorrectVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.LinearProgressBar.Value":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.LinearProgressBar");
					xamlMember = new XamlMember(this, "Value", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_105_LinearProgressBar_Value;
					xamlMember.Setter = set_105_LinearProgressBar_Value;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.LinearProgressBar.TrackColor":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.LinearProgressBar");
					xamlMember = new XamlMember(this, "TrackColor", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_106_LinearProgressBar_TrackColor;
					xamlMember.Setter = set_106_LinearProgressBar_TrackColor;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.LinearProgressBar.ProgressColor":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.LinearProgressBar");
					xamlMember = new XamlMember(this, "ProgressColor", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_107_LinearProgressBar_ProgressColor;
					xamlMember.Setter = set_107_LinearProgressBar_ProgressColor;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Controls.LinearProgressBar.CornerRadius":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Controls.LinearProgressBar");
					xamlMember = new XamlMember(this, "CornerRadius", "Microsoft.UI.Xaml.CornerRadius");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_108_LinearProgressBar_CornerRadius;
					xamlMember.Setter = set_108_LinearProgressBar_CornerRadius;
					break;
				}
				
				case "Microsoft.UI.Xaml.Thickness.Left":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
					xamlMember = new XamlMember(this, "Left", "Double");
					xamlMember.Getter = get_109_Thickness_Left;
					xamlMember.Setter = set_109_Thickness_Left;
					break;
				}
				
				case "Microsoft.UI.Xaml.Thickness.Top":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
					xamlMember = new XamlMember(this, "Top", "Double");
					xamlMember.Getter = get_110_Thickness_Top;
					xamlMember.Setter = set_110_Thickness_Top;
					break;
				}
				
				case "Microsoft.UI.Xaml.Thickness.Right":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
					xamlMember = new XamlMember(this, "Right", "Double");
					xamlMember.Getter = get_111_Thickness_Right;
					xamlMember.Setter = set_111_Thickness_Right;
					break;
				}
				
				case "Microsoft.UI.Xaml.Thickness.Bottom":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
					xamlMember = new XamlMember(this, "Bottom", "Double");
					xamlMember.Getter = get_112_Thickness_Bottom;
					xamlMember.Setter = set_112_Thickness_Bottom;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel.Orientation":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel");
					xamlMember = new XamlMember(this, "Orientation", "Microsoft.UI.Xaml.Controls.Orientation");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_113_DynamicWrapPanel_Orientation;
					xamlMember.Setter = set_113_DynamicWrapPanel_Orientation;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel.MaximumRowsOrColumns":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel");
					xamlMember = new XamlMember(this, "MaximumRowsOrColumns", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_114_DynamicWrapPanel_MaximumRowsOrColumns;
					xamlMember.Setter = set_114_DynamicWrapPanel_MaximumRowsOrColumns;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel.RowSpacing":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel");
					xamlMember = new XamlMember(this, "RowSpacing", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_115_DynamicWrapPanel_RowSpacing;
					xamlMember.Setter = set_115_DynamicWrapPanel_RowSpacing;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel.ItemWidth":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Feedback.Panels.DynamicWrapPanel");
					xamlMember = new XamlMember(this, "ItemWidth", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_116_DynamicWrapPanel_ItemWidth;
					xamlMember.Setter = set_116_DynamicWrapPanel_ItemWidth;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FlashcardAddEditView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FlashcardAddEditView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.FlashcardViewModel");
					xamlMember.Getter = get_117_FlashcardAddEditView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FlashcardListView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FlashcardListView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.FlashcardViewModel");
					xamlMember.Getter = get_118_FlashcardListView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FlashcardSelectionCellView.FlashcardCellOption":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FlashcardSelectionCellView");
					xamlMember = new XamlMember(this, "FlashcardCellOption", "AFOQTTBASPrep.Models.FlashcardCellOption");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_119_FlashcardSelectionCellView_FlashcardCellOption;
					xamlMember.Setter = set_119_FlashcardSelectionCellView_FlashcardCellOption;
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "GradientStops", "Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>");
					xamlMember.Getter = get_120_RadialGradientBrush_GradientStops;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.Center":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "Center", "Windows.Foundation.Point");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_121_RadialGradientBrush_Center;
					xamlMember.Setter = set_121_RadialGradientBrush_Center;
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientOrigin":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "GradientOrigin", "Windows.Foundation.Point");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_122_RadialGradientBrush_GradientOrigin;
					xamlMember.Setter = set_122_RadialGradientBrush_GradientOrigin;
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.InterpolationSpace":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "InterpolationSpace", "Microsoft.UI.Composition.CompositionColorSpace");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_123_RadialGradientBrush_InterpolationSpace;
					xamlMember.Setter = set_123_RadialGradientBrush_InterpolationSpace;
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.MappingMode":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "MappingMode", "Microsoft.UI.Xaml.Media.BrushMappingMode");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_124_RadialGradientBrush_MappingMode;
					xamlMember.Setter = set_124_RadialGradientBrush_MappingMode;
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusX":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "RadiusX", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_125_RadialGradientBrush_RadiusX;
					xamlMember.Setter = set_125_RadialGradientBrush_RadiusX;
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusY":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "RadiusY", "Double");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_126_RadialGradientBrush_RadiusY;
					xamlMember.Setter = set_126_RadialGradientBrush_RadiusY;
					break;
				}
				
				case "Microsoft.UI.Xaml.Media.RadialGradientBrush.SpreadMethod":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
					xamlMember = new XamlMember(this, "SpreadMethod", "Microsoft.UI.Xaml.Media.GradientSpreadMethod");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_127_RadialGradientBrush_SpreadMethod;
					xamlMember.Setter = set_127_RadialGradientBrush_SpreadMethod;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FlashcardView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FlashcardView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.FlashcardViewModel");
					xamlMember.Getter = get_128_FlashcardView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.Onboarding.OnboardingAccountPromptView.IsAuthenticationGateMode":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Onboarding.OnboardingAccountPromptView");
					xamlMember = new XamlMember(this, "IsAuthenticationGateMode", "Boolean");
					xamlMember.Getter = get_129_OnboardingAccountPromptView_IsAuthenticationGateMode;
					xamlMember.Setter = set_129_OnboardingAccountPromptView_IsAuthenticationGateMode;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.WebView2.CanGoBack":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
					xamlMember = new XamlMember(this, "CanGoBack", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_130_WebView2_CanGoBack;
					xamlMember.Setter = set_130_WebView2_CanGoBack;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.WebView2.CanGoForward":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
					xamlMember = new XamlMember(this, "CanGoForward", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_131_WebView2_CanGoForward;
					xamlMember.Setter = set_131_WebView2_CanGoForward;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.WebView2.CoreWebView2":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
					xamlMember = new XamlMember(this, "CoreWebView2", "Microsoft.Web.WebView2.Core.CoreWebView2");
					xamlMember.Getter = get_132_WebView2_CoreWebView2;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.WebView2.DefaultBackgroundColor":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
					xamlMember = new XamlMember(this, "DefaultBackgroundColor", "Windows.UI.Color");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_133_WebView2_DefaultBackgroundColor;
					xamlMember.Setter = set_133_WebView2_DefaultBackgroundColor;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.WebView2.Source":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
					xamlMember = new XamlMember(this, "Source", "System.Uri");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_134_WebView2_Source;
					xamlMember.Setter = set_134_WebView2_Source;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Onboarding.OnboardingUserAgreementView.IsReadOnly":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Onboarding.OnboardingUserAgreementView");
					xamlMember = new XamlMember(this, "IsReadOnly", "Boolean");
					xamlMember.Getter = get_135_OnboardingUserAgreementView_IsReadOnly;
					xamlMember.Setter = set_135_OnboardingUserAgreementView_IsReadOnly;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Onboarding.OnboardingUserAgreementView.InitialTab":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Onboarding.OnboardingUserAgreementView");
					xamlMember = new XamlMember(this, "InitialTab", "String");
					xamlMember.Getter = get_136_OnboardingUserAgreementView_InitialTab;
					xamlMember.Setter = set_136_OnboardingUserAgreementView_InitialTab;
					break;
				}
				
				case "AFOQTTBASPrep.Views.LessonReviewExplanationView.currentTestQuestion":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.LessonReviewExplanationView");
					xamlMember = new XamlMember(this, "currentTestQuestion", "AFOQTTBASPrep.Models.CompletedQuestionResult");
					xamlMember.Getter = get_137_LessonReviewExplanationView_currentTestQuestion;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.LessonReviewView.ViewModel":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.LessonReviewView");
					xamlMember = new XamlMember(this, "ViewModel", "AFOQTTBASPrep.ViewModels.LessonReviewViewModel");
					xamlMember.Getter = get_138_LessonReviewView_ViewModel;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SyllabusCellView.SyllabusCellTrack":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SyllabusCellView");
					xamlMember = new XamlMember(this, "SyllabusCellTrack", "AFOQTTBASPrep.Models.SyllabusTrack");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_139_SyllabusCellView_SyllabusCellTrack;
					xamlMember.Setter = set_139_SyllabusCellView_SyllabusCellTrack;
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestReviewQuestionCard.QuestionResult":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestReviewQuestionCard");
					xamlMember = new XamlMember(this, "QuestionResult", "AFOQTTBASPrep.Models.CompletedQuestionResult");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_140_TestReviewQuestionCard_QuestionResult;
					xamlMember.Setter = set_140_TestReviewQuestionCard_QuestionResult;
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestReviewQuestionCard.HasExplanation":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestReviewQuestionCard");
					xamlMember = new XamlMember(this, "HasExplanation", "Boolean");
					xamlMember.Getter = get_141_TestReviewQuestionCard_HasExplanation;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestReviewQuestionCard.ExplanationVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestReviewQuestionCard");
					xamlMember = new XamlMember(this, "ExplanationVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_142_TestReviewQuestionCard_ExplanationVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAFOQTResultView.ActiveAcademicAttemptForExplanation":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAFOQTResultView");
					xamlMember = new XamlMember(this, "ActiveAcademicAttemptForExplanation", "AFOQTTBASPrep.Models.CompletedTestData");
					xamlMember.Getter = get_143_FullAFOQTResultView_ActiveAcademicAttemptForExplanation;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtScopeDialog.SelectedPresetKey":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtScopeDialog");
					xamlMember = new XamlMember(this, "SelectedPresetKey", "String");
					xamlMember.Getter = get_144_FullAfoqtScopeDialog_SelectedPresetKey;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.UseWhiteResultSurface":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "UseWhiteResultSurface", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_145_UAVSimulatorCard_UseWhiteResultSurface;
					xamlMember.Setter = set_145_UAVSimulatorCard_UseWhiteResultSurface;
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.UAVTestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "UAVTestData", "AFOQTTBASPrep.Models.UAVTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_146_UAVSimulatorCard_UAVTestData;
					xamlMember.Setter = set_146_UAVSimulatorCard_UAVTestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CardSurfaceBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CardSurfaceBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_147_UAVSimulatorCard_CardSurfaceBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CardPracticeDropShadowVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CardPracticeDropShadowVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_148_UAVSimulatorCard_CardPracticeDropShadowVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CardResultShadowVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_149_UAVSimulatorCard_CardResultShadowVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CardResultShadowMargin":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowMargin", "Microsoft.UI.Xaml.Thickness");
					xamlMember.Getter = get_150_UAVSimulatorCard_CardResultShadowMargin;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CardResultShadowOpacity":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowOpacity", "Double");
					xamlMember.Getter = get_151_UAVSimulatorCard_CardResultShadowOpacity;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CardOutlineBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CardOutlineBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_152_UAVSimulatorCard_CardOutlineBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CardOutlineThickness":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CardOutlineThickness", "Microsoft.UI.Xaml.Thickness");
					xamlMember.Getter = get_153_UAVSimulatorCard_CardOutlineThickness;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.TestTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "TestTitle", "String");
					xamlMember.Getter = get_154_UAVSimulatorCard_TestTitle;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_155_UAVSimulatorCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CorrectTargetsText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CorrectTargetsText", "String");
					xamlMember.Getter = get_156_UAVSimulatorCard_CorrectTargetsText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.TotalTargetsText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "TotalTargetsText", "String");
					xamlMember.Getter = get_157_UAVSimulatorCard_TotalTargetsText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.FormattedAverageTime":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "FormattedAverageTime", "String");
					xamlMember.Getter = get_158_UAVSimulatorCard_FormattedAverageTime;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.CorrectRatioBorderBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "CorrectRatioBorderBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_159_UAVSimulatorCard_CorrectRatioBorderBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVSimulatorCard.ReactionTimeBorderBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVSimulatorCard");
					xamlMember = new XamlMember(this, "ReactionTimeBorderBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_160_UAVSimulatorCard_ReactionTimeBorderBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.UseWhiteResultSurface":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "UseWhiteResultSurface", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_161_MTSFullSimulatorCard_UseWhiteResultSurface;
					xamlMember.Setter = set_161_MTSFullSimulatorCard_UseWhiteResultSurface;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.MTSTestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "MTSTestData", "AFOQTTBASPrep.Models.MTSTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_162_MTSFullSimulatorCard_MTSTestData;
					xamlMember.Setter = set_162_MTSFullSimulatorCard_MTSTestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.CardSurfaceBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "CardSurfaceBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_163_MTSFullSimulatorCard_CardSurfaceBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.CardPracticeDropShadowVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "CardPracticeDropShadowVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_164_MTSFullSimulatorCard_CardPracticeDropShadowVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.CardResultShadowVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_165_MTSFullSimulatorCard_CardResultShadowVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.CardResultShadowMargin":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowMargin", "Microsoft.UI.Xaml.Thickness");
					xamlMember.Getter = get_166_MTSFullSimulatorCard_CardResultShadowMargin;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.CardResultShadowOpacity":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowOpacity", "Double");
					xamlMember.Getter = get_167_MTSFullSimulatorCard_CardResultShadowOpacity;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.CardOutlineBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "CardOutlineBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_168_MTSFullSimulatorCard_CardOutlineBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.CardOutlineThickness":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "CardOutlineThickness", "Microsoft.UI.Xaml.Thickness");
					xamlMember.Getter = get_169_MTSFullSimulatorCard_CardOutlineThickness;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.TestTitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "TestTitleText", "String");
					xamlMember.Getter = get_170_MTSFullSimulatorCard_TestTitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_171_MTSFullSimulatorCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.PassingLineText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "PassingLineText", "String");
					xamlMember.Getter = get_172_MTSFullSimulatorCard_PassingLineText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.BaselineCaptionText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "BaselineCaptionText", "String");
					xamlMember.Getter = get_173_MTSFullSimulatorCard_BaselineCaptionText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.ScoredCaptionText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "ScoredCaptionText", "String");
					xamlMember.Getter = get_174_MTSFullSimulatorCard_ScoredCaptionText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.ExpandedDetailsVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "ExpandedDetailsVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_175_MTSFullSimulatorCard_ExpandedDetailsVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSFullSimulatorCard.ExpandedDetailsTitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSFullSimulatorCard");
					xamlMember = new XamlMember(this, "ExpandedDetailsTitleText", "String");
					xamlMember.Getter = get_176_MTSFullSimulatorCard_ExpandedDetailsTitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.UseWhiteResultSurface":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "UseWhiteResultSurface", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_177_RCSSimulatorCard_UseWhiteResultSurface;
					xamlMember.Setter = set_177_RCSSimulatorCard_UseWhiteResultSurface;
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.RCSTestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "RCSTestData", "AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSGameData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_178_RCSSimulatorCard_RCSTestData;
					xamlMember.Setter = set_178_RCSSimulatorCard_RCSTestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.CardSurfaceBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "CardSurfaceBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_179_RCSSimulatorCard_CardSurfaceBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.CardPracticeDropShadowVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "CardPracticeDropShadowVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_180_RCSSimulatorCard_CardPracticeDropShadowVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.CardResultShadowVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_181_RCSSimulatorCard_CardResultShadowVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.CardResultShadowMargin":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowMargin", "Microsoft.UI.Xaml.Thickness");
					xamlMember.Getter = get_182_RCSSimulatorCard_CardResultShadowMargin;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.CardResultShadowOpacity":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "CardResultShadowOpacity", "Double");
					xamlMember.Getter = get_183_RCSSimulatorCard_CardResultShadowOpacity;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.CardOutlineBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "CardOutlineBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_184_RCSSimulatorCard_CardOutlineBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.CardOutlineThickness":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "CardOutlineThickness", "Microsoft.UI.Xaml.Thickness");
					xamlMember.Getter = get_185_RCSSimulatorCard_CardOutlineThickness;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TestTitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TestTitleText", "String");
					xamlMember.Getter = get_186_RCSSimulatorCard_TestTitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_187_RCSSimulatorCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TrainingModeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TrainingModeText", "String");
					xamlMember.Getter = get_188_RCSSimulatorCard_TrainingModeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TrainingModeVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TrainingModeVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_189_RCSSimulatorCard_TrainingModeVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TimeOnTargetText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TimeOnTargetText", "String");
					xamlMember.Getter = get_190_RCSSimulatorCard_TimeOnTargetText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TimeUsedText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TimeUsedText", "String");
					xamlMember.Getter = get_191_RCSSimulatorCard_TimeUsedText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.LockedOnBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "LockedOnBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_192_RCSSimulatorCard_LockedOnBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.ElapsedTimeBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "ElapsedTimeBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_193_RCSSimulatorCard_ElapsedTimeBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.MainPerformanceRowVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "MainPerformanceRowVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_194_RCSSimulatorCard_MainPerformanceRowVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeSectionScoresVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeSectionScoresVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_195_RCSSimulatorCard_FullModeSectionScoresVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeHttScoreText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeHttScoreText", "String");
					xamlMember.Getter = get_196_RCSSimulatorCard_FullModeHttScoreText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeHttScoreBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeHttScoreBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_197_RCSSimulatorCard_FullModeHttScoreBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeAttScoreText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeAttScoreText", "String");
					xamlMember.Getter = get_198_RCSSimulatorCard_FullModeAttScoreText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeAttScoreBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeAttScoreBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_199_RCSSimulatorCard_FullModeAttScoreBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeComboScoreText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeComboScoreText", "String");
					xamlMember.Getter = get_200_RCSSimulatorCard_FullModeComboScoreText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeComboScoreBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeComboScoreBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_201_RCSSimulatorCard_FullModeComboScoreBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeHttChevronText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeHttChevronText", "String");
					xamlMember.Getter = get_202_RCSSimulatorCard_FullModeHttChevronText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeAttChevronText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeAttChevronText", "String");
					xamlMember.Getter = get_203_RCSSimulatorCard_FullModeAttChevronText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeComboChevronText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeComboChevronText", "String");
					xamlMember.Getter = get_204_RCSSimulatorCard_FullModeComboChevronText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedDetailsVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedDetailsVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_205_RCSSimulatorCard_FullModeExpandedDetailsVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedDetailsTitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedDetailsTitleText", "String");
					xamlMember.Getter = get_206_RCSSimulatorCard_FullModeExpandedDetailsTitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedLockedOnText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedLockedOnText", "String");
					xamlMember.Getter = get_207_RCSSimulatorCard_FullModeExpandedLockedOnText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedLockedOnBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedLockedOnBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_208_RCSSimulatorCard_FullModeExpandedLockedOnBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedElapsedTimeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedElapsedTimeText", "String");
					xamlMember.Getter = get_209_RCSSimulatorCard_FullModeExpandedElapsedTimeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedTargetBiasVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedTargetBiasVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_210_RCSSimulatorCard_FullModeExpandedTargetBiasVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedTargetBiasBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedTargetBiasBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_211_RCSSimulatorCard_FullModeExpandedTargetBiasBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedRudderPercentageText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedRudderPercentageText", "String");
					xamlMember.Getter = get_212_RCSSimulatorCard_FullModeExpandedRudderPercentageText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.FullModeExpandedMainPercentageText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "FullModeExpandedMainPercentageText", "String");
					xamlMember.Getter = get_213_RCSSimulatorCard_FullModeExpandedMainPercentageText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TargetBiasSectionVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TargetBiasSectionVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_214_RCSSimulatorCard_TargetBiasSectionVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TargetBiasRudderText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TargetBiasRudderText", "String");
					xamlMember.Getter = get_215_RCSSimulatorCard_TargetBiasRudderText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TargetBiasMainText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TargetBiasMainText", "String");
					xamlMember.Getter = get_216_RCSSimulatorCard_TargetBiasMainText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSSimulatorCard.TargetBiasBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSSimulatorCard");
					xamlMember = new XamlMember(this, "TargetBiasBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_217_RCSSimulatorCard_TargetBiasBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SecondaryTestSelectionCellView.Option":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SecondaryTestSelectionCellView");
					xamlMember = new XamlMember(this, "Option", "AFOQTTBASPrep.Models.SecondaryTestSelectionCellOption");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_218_SecondaryTestSelectionCellView_Option;
					xamlMember.Setter = set_218_SecondaryTestSelectionCellView_Option;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SecondaryTestSelectionView.Options":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SecondaryTestSelectionView");
					xamlMember = new XamlMember(this, "Options", "System.Collections.Generic.IReadOnlyList`1<AFOQTTBASPrep.Models.SecondaryTestSelectionCellOption>");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_219_SecondaryTestSelectionView_Options;
					xamlMember.Setter = set_219_SecondaryTestSelectionView_Options;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SecondaryTestSelectionView.HeaderTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SecondaryTestSelectionView");
					xamlMember = new XamlMember(this, "HeaderTitle", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_220_SecondaryTestSelectionView_HeaderTitle;
					xamlMember.Setter = set_220_SecondaryTestSelectionView_HeaderTitle;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SecondaryTestSelectionView.IsTBASSection":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SecondaryTestSelectionView");
					xamlMember = new XamlMember(this, "IsTBASSection", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_221_SecondaryTestSelectionView_IsTBASSection;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.BCHelpSection.Title":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BCHelpSection");
					xamlMember = new XamlMember(this, "Title", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_222_BCHelpSection_Title;
					xamlMember.Setter = set_222_BCHelpSection_Title;
					break;
				}
				
				case "AFOQTTBASPrep.Views.BCHelpSection.SectionContent":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BCHelpSection");
					xamlMember = new XamlMember(this, "SectionContent", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_223_BCHelpSection_SectionContent;
					xamlMember.Setter = set_223_BCHelpSection_SectionContent;
					break;
				}
				
				case "AFOQTTBASPrep.Views.BCHelpSection.ImageFolder":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BCHelpSection");
					xamlMember = new XamlMember(this, "ImageFolder", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_224_BCHelpSection_ImageFolder;
					xamlMember.Setter = set_224_BCHelpSection_ImageFolder;
					break;
				}
				
				case "AFOQTTBASPrep.Views.BCHelpSection.ImageSource":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BCHelpSection");
					xamlMember = new XamlMember(this, "ImageSource", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_225_BCHelpSection_ImageSource;
					xamlMember.Setter = set_225_BCHelpSection_ImageSource;
					break;
				}
				
				case "AFOQTTBASPrep.Views.BCReportView.ReportTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BCReportView");
					xamlMember = new XamlMember(this, "ReportTitle", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_226_BCReportView_ReportTitle;
					xamlMember.Setter = set_226_BCReportView_ReportTitle;
					break;
				}
				
				case "AFOQTTBASPrep.Views.BCReportView.PromptText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BCReportView");
					xamlMember = new XamlMember(this, "PromptText", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_227_BCReportView_PromptText;
					xamlMember.Setter = set_227_BCReportView_PromptText;
					break;
				}
				
				case "AFOQTTBASPrep.Views.BCReportView.ReportSimulatorType":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BCReportView");
					xamlMember = new XamlMember(this, "ReportSimulatorType", "AFOQTTBASPrep.Services.FeedbackManager.SimulatorType");
					xamlMember.Getter = get_228_BCReportView_ReportSimulatorType;
					xamlMember.Setter = set_228_BCReportView_ReportSimulatorType;
					break;
				}
				
				case "AFOQTTBASPrep.Views.BlockCountingTestView.PromptText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BlockCountingTestView");
					xamlMember = new XamlMember(this, "PromptText", "String");
					xamlMember.Getter = get_229_BlockCountingTestView_PromptText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.BlockCountingTestView.QuestionProgressText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BlockCountingTestView");
					xamlMember = new XamlMember(this, "QuestionProgressText", "String");
					xamlMember.Getter = get_230_BlockCountingTestView_QuestionProgressText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.BlockCountingTestView.TimerText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.BlockCountingTestView");
					xamlMember = new XamlMember(this, "TimerText", "String");
					xamlMember.Getter = get_231_BlockCountingTestView_TimerText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.InstrumentComprehensionTestView.QuestionProgressText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.InstrumentComprehensionTestView");
					xamlMember = new XamlMember(this, "QuestionProgressText", "String");
					xamlMember.Getter = get_232_InstrumentComprehensionTestView_QuestionProgressText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.InstrumentComprehensionTestView.TimerText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.InstrumentComprehensionTestView");
					xamlMember = new XamlMember(this, "TimerText", "String");
					xamlMember.Getter = get_233_InstrumentComprehensionTestView_TimerText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TableReadingTestView.PromptText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TableReadingTestView");
					xamlMember = new XamlMember(this, "PromptText", "String");
					xamlMember.Getter = get_234_TableReadingTestView_PromptText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TableReadingTestView.QuestionTextLine1":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TableReadingTestView");
					xamlMember = new XamlMember(this, "QuestionTextLine1", "String");
					xamlMember.Getter = get_235_TableReadingTestView_QuestionTextLine1;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TableReadingTestView.QuestionTextLine2":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TableReadingTestView");
					xamlMember = new XamlMember(this, "QuestionTextLine2", "String");
					xamlMember.Getter = get_236_TableReadingTestView_QuestionTextLine2;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TableReadingTestView.QuestionProgressText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TableReadingTestView");
					xamlMember = new XamlMember(this, "QuestionProgressText", "String");
					xamlMember.Getter = get_237_TableReadingTestView_QuestionProgressText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TableReadingTestView.TimerText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TableReadingTestView");
					xamlMember = new XamlMember(this, "TimerText", "String");
					xamlMember.Getter = get_238_TableReadingTestView_TimerText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.StandardTestView.TestTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.StandardTestView");
					xamlMember = new XamlMember(this, "TestTitle", "String");
					xamlMember.Getter = get_239_StandardTestView_TestTitle;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.StandardTestView.QuestionText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.StandardTestView");
					xamlMember = new XamlMember(this, "QuestionText", "String");
					xamlMember.Getter = get_240_StandardTestView_QuestionText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.StandardTestView.ProgressText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.StandardTestView");
					xamlMember = new XamlMember(this, "ProgressText", "String");
					xamlMember.Getter = get_241_StandardTestView_ProgressText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.StandardTestView.RemainingTimeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.StandardTestView");
					xamlMember = new XamlMember(this, "RemainingTimeText", "String");
					xamlMember.Getter = get_242_StandardTestView_RemainingTimeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSHelpSection.UseCompactHeader":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSHelpSection");
					xamlMember = new XamlMember(this, "UseCompactHeader", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_243_MTSHelpSection_UseCompactHeader;
					xamlMember.Setter = set_243_MTSHelpSection_UseCompactHeader;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSHelpSection.Title":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSHelpSection");
					xamlMember = new XamlMember(this, "Title", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_244_MTSHelpSection_Title;
					xamlMember.Setter = set_244_MTSHelpSection_Title;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSHelpSection.SectionContent":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSHelpSection");
					xamlMember = new XamlMember(this, "SectionContent", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_245_MTSHelpSection_SectionContent;
					xamlMember.Setter = set_245_MTSHelpSection_SectionContent;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSHelpSection.ImageName":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSHelpSection");
					xamlMember = new XamlMember(this, "ImageName", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_246_MTSHelpSection_ImageName;
					xamlMember.Setter = set_246_MTSHelpSection_ImageName;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSGameView.IsFixedFullRun":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSGameView");
					xamlMember = new XamlMember(this, "IsFixedFullRun", "Boolean");
					xamlMember.Getter = get_247_MTSGameView_IsFixedFullRun;
					xamlMember.Setter = set_247_MTSGameView_IsFixedFullRun;
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSGameView.IsFixedFullRun":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSGameView");
					xamlMember = new XamlMember(this, "IsFixedFullRun", "Boolean");
					xamlMember.Getter = get_248_RCSGameView_IsFixedFullRun;
					xamlMember.Setter = set_248_RCSGameView_IsFixedFullRun;
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSHelpSection.Title":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSHelpSection");
					xamlMember = new XamlMember(this, "Title", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_249_RCSHelpSection_Title;
					xamlMember.Setter = set_249_RCSHelpSection_Title;
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSHelpSection.SectionContent":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSHelpSection");
					xamlMember = new XamlMember(this, "SectionContent", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_250_RCSHelpSection_SectionContent;
					xamlMember.Setter = set_250_RCSHelpSection_SectionContent;
					break;
				}
				
				case "AFOQTTBASPrep.Views.RCSHelpSection.ImageSource":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.RCSHelpSection");
					xamlMember = new XamlMember(this, "ImageSource", "Microsoft.UI.Xaml.Media.ImageSource");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_251_RCSHelpSection_ImageSource;
					xamlMember.Setter = set_251_RCSHelpSection_ImageSource;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost.OnBackPressed":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost");
					xamlMember = new XamlMember(this, "OnBackPressed", "System.Action");
					xamlMember.Getter = get_252_MonoGameHost_OnBackPressed;
					xamlMember.Setter = set_252_MonoGameHost_OnBackPressed;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost.OnTestComplete":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost");
					xamlMember = new XamlMember(this, "OnTestComplete", "System.Action`1<System.Collections.Generic.List`1<AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.TargetData>>");
					xamlMember.Getter = get_253_MonoGameHost_OnTestComplete;
					xamlMember.Setter = set_253_MonoGameHost_OnTestComplete;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost.OnUpdateTargetInstruction":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost");
					xamlMember = new XamlMember(this, "OnUpdateTargetInstruction", "System.Action`1<String>");
					xamlMember.Getter = get_254_MonoGameHost_OnUpdateTargetInstruction;
					xamlMember.Setter = set_254_MonoGameHost_OnUpdateTargetInstruction;
					break;
				}
				
				case "AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost.CurrentTargetInstruction":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.MonoGameHost");
					xamlMember = new XamlMember(this, "CurrentTargetInstruction", "String");
					xamlMember.Getter = get_255_MonoGameHost_CurrentTargetInstruction;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVGameView.TargetInstructionText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVGameView");
					xamlMember = new XamlMember(this, "TargetInstructionText", "String");
					xamlMember.Getter = get_256_UAVGameView_TargetInstructionText;
					xamlMember.Setter = set_256_UAVGameView_TargetInstructionText;
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVHelpSection.Title":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVHelpSection");
					xamlMember = new XamlMember(this, "Title", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_257_UAVHelpSection_Title;
					xamlMember.Setter = set_257_UAVHelpSection_Title;
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVHelpSection.SectionContent":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVHelpSection");
					xamlMember = new XamlMember(this, "SectionContent", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_258_UAVHelpSection_SectionContent;
					xamlMember.Setter = set_258_UAVHelpSection_SectionContent;
					break;
				}
				
				case "AFOQTTBASPrep.Views.UAVHelpSection.ImageSource":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.UAVHelpSection");
					xamlMember = new XamlMember(this, "ImageSource", "Microsoft.UI.Xaml.Media.ImageSource");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_259_UAVHelpSection_ImageSource;
					xamlMember.Setter = set_259_UAVHelpSection_ImageSource;
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestInstructionView.Title":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestInstructionView");
					xamlMember = new XamlMember(this, "Title", "String");
					xamlMember.Getter = get_260_TestInstructionView_Title;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestInstructionView.InstructionsText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestInstructionView");
					xamlMember = new XamlMember(this, "InstructionsText", "String");
					xamlMember.Getter = get_261_TestInstructionView_InstructionsText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestInstructionView.ComponentLine":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestInstructionView");
					xamlMember = new XamlMember(this, "ComponentLine", "String");
					xamlMember.Getter = get_262_TestInstructionView_ComponentLine;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestInstructionView.QuestionsSummary":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestInstructionView");
					xamlMember = new XamlMember(this, "QuestionsSummary", "String");
					xamlMember.Getter = get_263_TestInstructionView_QuestionsSummary;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestInstructionView.TimeLimitSummary":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestInstructionView");
					xamlMember = new XamlMember(this, "TimeLimitSummary", "String");
					xamlMember.Getter = get_264_TestInstructionView_TimeLimitSummary;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.TestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "TestData", "AFOQTTBASPrep.Models.CompletedTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_265_SynopsisCard_TestData;
					xamlMember.Setter = set_265_SynopsisCard_TestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.TestTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "TestTitle", "String");
					xamlMember.Getter = get_266_SynopsisCard_TestTitle;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.OverallGradeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "OverallGradeText", "String");
					xamlMember.Getter = get_267_SynopsisCard_OverallGradeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.QuestionsAnsweredText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "QuestionsAnsweredText", "String");
					xamlMember.Getter = get_268_SynopsisCard_QuestionsAnsweredText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.TimeUsedText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "TimeUsedText", "String");
					xamlMember.Getter = get_269_SynopsisCard_TimeUsedText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.AverageTimeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "AverageTimeText", "String");
					xamlMember.Getter = get_270_SynopsisCard_AverageTimeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.TotalExpectedQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "TotalExpectedQuestions", "Int32");
					xamlMember.Getter = get_271_SynopsisCard_TotalExpectedQuestions;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.EasyCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "EasyCorrect", "Int32");
					xamlMember.Getter = get_272_SynopsisCard_EasyCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.EasyIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "EasyIncorrect", "Int32");
					xamlMember.Getter = get_273_SynopsisCard_EasyIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.ModerateCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "ModerateCorrect", "Int32");
					xamlMember.Getter = get_274_SynopsisCard_ModerateCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.ModerateIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "ModerateIncorrect", "Int32");
					xamlMember.Getter = get_275_SynopsisCard_ModerateIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.HardCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "HardCorrect", "Int32");
					xamlMember.Getter = get_276_SynopsisCard_HardCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.HardIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "HardIncorrect", "Int32");
					xamlMember.Getter = get_277_SynopsisCard_HardIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.VeryHardCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "VeryHardCorrect", "Int32");
					xamlMember.Getter = get_278_SynopsisCard_VeryHardCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.VeryHardIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "VeryHardIncorrect", "Int32");
					xamlMember.Getter = get_279_SynopsisCard_VeryHardIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.MultiDifficultyVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "MultiDifficultyVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_280_SynopsisCard_MultiDifficultyVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.SingleDifficultyVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "SingleDifficultyVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_281_SynopsisCard_SingleDifficultyVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.SingleTotalQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "SingleTotalQuestions", "Int32");
					xamlMember.Getter = get_282_SynopsisCard_SingleTotalQuestions;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.SingleCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "SingleCorrect", "Int32");
					xamlMember.Getter = get_283_SynopsisCard_SingleCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SynopsisCard.SingleIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SynopsisCard");
					xamlMember = new XamlMember(this, "SingleIncorrect", "Int32");
					xamlMember.Getter = get_284_SynopsisCard_SingleIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestSelectionCellView.TestCellOption":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestSelectionCellView");
					xamlMember = new XamlMember(this, "TestCellOption", "AFOQTTBASPrep.Models.TestCellOption");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_285_TestSelectionCellView_TestCellOption;
					xamlMember.Setter = set_285_TestSelectionCellView_TestCellOption;
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestSelectionView.TestCellOptions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestSelectionView");
					xamlMember = new XamlMember(this, "TestCellOptions", "System.Collections.Generic.IReadOnlyList`1<AFOQTTBASPrep.Models.TestCellOption>");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_286_TestSelectionView_TestCellOptions;
					xamlMember.Setter = set_286_TestSelectionView_TestCellOptions;
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.TestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "TestData", "AFOQTTBASPrep.Models.CompletedTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_287_CompletedTestCard_TestData;
					xamlMember.Setter = set_287_CompletedTestCard_TestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.TestTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "TestTitle", "String");
					xamlMember.Getter = get_288_CompletedTestCard_TestTitle;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_289_CompletedTestCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.OverallGradeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "OverallGradeText", "String");
					xamlMember.Getter = get_290_CompletedTestCard_OverallGradeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.QuestionsAnsweredText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "QuestionsAnsweredText", "String");
					xamlMember.Getter = get_291_CompletedTestCard_QuestionsAnsweredText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.QuestionsUnansweredText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "QuestionsUnansweredText", "String");
					xamlMember.Getter = get_292_CompletedTestCard_QuestionsUnansweredText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.TotalExpectedQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "TotalExpectedQuestions", "Int32");
					xamlMember.Getter = get_293_CompletedTestCard_TotalExpectedQuestions;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.EasyCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "EasyCorrect", "Int32");
					xamlMember.Getter = get_294_CompletedTestCard_EasyCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.EasyIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "EasyIncorrect", "Int32");
					xamlMember.Getter = get_295_CompletedTestCard_EasyIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.ModerateCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "ModerateCorrect", "Int32");
					xamlMember.Getter = get_296_CompletedTestCard_ModerateCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.ModerateIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "ModerateIncorrect", "Int32");
					xamlMember.Getter = get_297_CompletedTestCard_ModerateIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.HardCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "HardCorrect", "Int32");
					xamlMember.Getter = get_298_CompletedTestCard_HardCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.HardIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "HardIncorrect", "Int32");
					xamlMember.Getter = get_299_CompletedTestCard_HardIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.VeryHardCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "VeryHardCorrect", "Int32");
					xamlMember.Getter = get_300_CompletedTestCard_VeryHardCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.VeryHardIncorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "VeryHardIncorrect", "Int32");
					xamlMember.Getter = get_301_CompletedTestCard_VeryHardIncorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.MultiDifficultyVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "MultiDifficultyVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_302_CompletedTestCard_MultiDifficultyVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.SingleDifficultyVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "SingleDifficultyVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_303_CompletedTestCard_SingleDifficultyVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.TotalPossibleQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "TotalPossibleQuestions", "Int32");
					xamlMember.Getter = get_304_CompletedTestCard_TotalPossibleQuestions;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.TotalCorrectQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "TotalCorrectQuestions", "Int32");
					xamlMember.Getter = get_305_CompletedTestCard_TotalCorrectQuestions;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.CompletedTestCard.TotalIncorrectQuestions":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.CompletedTestCard");
					xamlMember = new XamlMember(this, "TotalIncorrectQuestions", "Int32");
					xamlMember.Getter = get_306_CompletedTestCard_TotalIncorrectQuestions;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtPausedRunCard.RunState":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtPausedRunCard");
					xamlMember = new XamlMember(this, "RunState", "AFOQTTBASPrep.Models.FullAfoqtPausedRunCardData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_307_FullAfoqtPausedRunCard_RunState;
					xamlMember.Setter = set_307_FullAfoqtPausedRunCard_RunState;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtPausedRunCard.TitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtPausedRunCard");
					xamlMember = new XamlMember(this, "TitleText", "String");
					xamlMember.Getter = get_308_FullAfoqtPausedRunCard_TitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtPausedRunCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtPausedRunCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_309_FullAfoqtPausedRunCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtPausedRunCard.ProgressSubtitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtPausedRunCard");
					xamlMember = new XamlMember(this, "ProgressSubtitleText", "String");
					xamlMember.Getter = get_310_FullAfoqtPausedRunCard_ProgressSubtitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtTestCard.RunData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtTestCard");
					xamlMember = new XamlMember(this, "RunData", "AFOQTTBASPrep.Models.FullAfoqtRunCardData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_311_FullAfoqtTestCard_RunData;
					xamlMember.Setter = set_311_FullAfoqtTestCard_RunData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtTestCard.TitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtTestCard");
					xamlMember = new XamlMember(this, "TitleText", "String");
					xamlMember.Getter = get_312_FullAfoqtTestCard_TitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullAfoqtTestCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullAfoqtTestCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_313_FullAfoqtTestCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasPausedRunCard.RunState":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasPausedRunCard");
					xamlMember = new XamlMember(this, "RunState", "AFOQTTBASPrep.Models.FullTbasPausedRunCardData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_314_FullTbasPausedRunCard_RunState;
					xamlMember.Setter = set_314_FullTbasPausedRunCard_RunState;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasPausedRunCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasPausedRunCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_315_FullTbasPausedRunCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasPausedRunCard.ProgressSubtitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasPausedRunCard");
					xamlMember = new XamlMember(this, "ProgressSubtitleText", "String");
					xamlMember.Getter = get_316_FullTbasPausedRunCard_ProgressSubtitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.RunData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "RunData", "AFOQTTBASPrep.Models.FullTbasRunCardData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_317_FullTbasTestCard_RunData;
					xamlMember.Setter = set_317_FullTbasTestCard_RunData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_318_FullTbasTestCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.UavOutcomeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "UavOutcomeText", "String");
					xamlMember.Getter = get_319_FullTbasTestCard_UavOutcomeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.MtsOutcomeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "MtsOutcomeText", "String");
					xamlMember.Getter = get_320_FullTbasTestCard_MtsOutcomeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.CockpitOutcomeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "CockpitOutcomeText", "String");
					xamlMember.Getter = get_321_FullTbasTestCard_CockpitOutcomeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.UavBorderBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "UavBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_322_FullTbasTestCard_UavBorderBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.MtsBorderBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "MtsBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_323_FullTbasTestCard_MtsBorderBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTbasTestCard.CockpitBorderBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTbasTestCard");
					xamlMember = new XamlMember(this, "CockpitBorderBrush", "Microsoft.UI.Xaml.Media.Brush");
					xamlMember.Getter = get_324_FullTbasTestCard_CockpitBorderBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTestsGridCardWrapper.Item":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTestsGridCardWrapper");
					xamlMember = new XamlMember(this, "Item", "AFOQTTBASPrep.Models.FullTestsGridItem");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_325_FullTestsGridCardWrapper_Item;
					xamlMember.Setter = set_325_FullTestsGridCardWrapper_Item;
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTestsGridCardWrapper.PausedAfoqtVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTestsGridCardWrapper");
					xamlMember = new XamlMember(this, "PausedAfoqtVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_326_FullTestsGridCardWrapper_PausedAfoqtVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTestsGridCardWrapper.PausedTbasVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTestsGridCardWrapper");
					xamlMember = new XamlMember(this, "PausedTbasVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_327_FullTestsGridCardWrapper_PausedTbasVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTestsGridCardWrapper.CompletedAfoqtVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTestsGridCardWrapper");
					xamlMember = new XamlMember(this, "CompletedAfoqtVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_328_FullTestsGridCardWrapper_CompletedAfoqtVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.FullTestsGridCardWrapper.CompletedTbasVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.FullTestsGridCardWrapper");
					xamlMember = new XamlMember(this, "CompletedTbasVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_329_FullTestsGridCardWrapper_CompletedTbasVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.MTSTestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "MTSTestData", "AFOQTTBASPrep.Models.MTSTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_330_MTSSimulatorCard_MTSTestData;
					xamlMember.Setter = set_330_MTSSimulatorCard_MTSTestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.TestTitleText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "TestTitleText", "String");
					xamlMember.Getter = get_331_MTSSimulatorCard_TestTitleText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_332_MTSSimulatorCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.TimeLimitText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "TimeLimitText", "String");
					xamlMember.Getter = get_333_MTSSimulatorCard_TimeLimitText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.PassingScoreText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "PassingScoreText", "String");
					xamlMember.Getter = get_334_MTSSimulatorCard_PassingScoreText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.MemorizationText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "MemorizationText", "String");
					xamlMember.Getter = get_335_MTSSimulatorCard_MemorizationText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.CalculationText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "CalculationText", "String");
					xamlMember.Getter = get_336_MTSSimulatorCard_CalculationText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.GaugeText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "GaugeText", "String");
					xamlMember.Getter = get_337_MTSSimulatorCard_GaugeText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.RadioText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "RadioText", "String");
					xamlMember.Getter = get_338_MTSSimulatorCard_RadioText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.MemorizationBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "MemorizationBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_339_MTSSimulatorCard_MemorizationBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.CalculationBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "CalculationBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_340_MTSSimulatorCard_CalculationBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.GaugeBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "GaugeBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_341_MTSSimulatorCard_GaugeBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.RadioBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "RadioBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_342_MTSSimulatorCard_RadioBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.MemorizationVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "MemorizationVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_343_MTSSimulatorCard_MemorizationVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.CalculationVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "CalculationVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_344_MTSSimulatorCard_CalculationVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.GaugeVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "GaugeVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_345_MTSSimulatorCard_GaugeVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSSimulatorCard.RadioVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSSimulatorCard");
					xamlMember = new XamlMember(this, "RadioVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_346_MTSSimulatorCard_RadioVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSTestCardWrapper.MTSTestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSTestCardWrapper");
					xamlMember = new XamlMember(this, "MTSTestData", "AFOQTTBASPrep.Models.MTSTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_347_MTSTestCardWrapper_MTSTestData;
					xamlMember.Setter = set_347_MTSTestCardWrapper_MTSTestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSTestCardWrapper.PracticeCardVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSTestCardWrapper");
					xamlMember = new XamlMember(this, "PracticeCardVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_348_MTSTestCardWrapper_PracticeCardVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.MTSTestCardWrapper.FullCardVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.MTSTestCardWrapper");
					xamlMember = new XamlMember(this, "FullCardVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_349_MTSTestCardWrapper_FullCardVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.NoDataCard.Message":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.NoDataCard");
					xamlMember = new XamlMember(this, "Message", "String");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_350_NoDataCard_Message;
					xamlMember.Setter = set_350_NoDataCard_Message;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.UseResultReviewLane":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "UseResultReviewLane", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_351_SpecialTestCard_UseResultReviewLane;
					xamlMember.Setter = set_351_SpecialTestCard_UseResultReviewLane;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.TestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "TestData", "AFOQTTBASPrep.Models.CompletedTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_352_SpecialTestCard_TestData;
					xamlMember.Setter = set_352_SpecialTestCard_TestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.TestTitle":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "TestTitle", "String");
					xamlMember.Getter = get_353_SpecialTestCard_TestTitle;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.DateTakenText":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "DateTakenText", "String");
					xamlMember.Getter = get_354_SpecialTestCard_DateTakenText;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.QuestionsCorrect":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "QuestionsCorrect", "Int32");
					xamlMember.Getter = get_355_SpecialTestCard_QuestionsCorrect;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.QuestionsAnswered":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "QuestionsAnswered", "Int32");
					xamlMember.Getter = get_356_SpecialTestCard_QuestionsAnswered;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.ReactionTimeValue":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "ReactionTimeValue", "String");
					xamlMember.Getter = get_357_SpecialTestCard_ReactionTimeValue;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.RatioBorderBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "RatioBorderBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_358_SpecialTestCard_RatioBorderBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.ReactionTimeBorderBrush":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "ReactionTimeBorderBrush", "Microsoft.UI.Xaml.Media.SolidColorBrush");
					xamlMember.Getter = get_359_SpecialTestCard_ReactionTimeBorderBrush;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.TwoStatBoxVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "TwoStatBoxVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_360_SpecialTestCard_TwoStatBoxVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.OneStatBoxVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "OneStatBoxVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_361_SpecialTestCard_OneStatBoxVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.SpecialTestCard.CardMaxWidth":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.SpecialTestCard");
					xamlMember = new XamlMember(this, "CardMaxWidth", "Double");
					xamlMember.Getter = get_362_SpecialTestCard_CardMaxWidth;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestCardWrapper.TestData":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestCardWrapper");
					xamlMember = new XamlMember(this, "TestData", "AFOQTTBASPrep.Models.CompletedTestData");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_363_TestCardWrapper_TestData;
					xamlMember.Setter = set_363_TestCardWrapper_TestData;
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestCardWrapper.StandardCardVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestCardWrapper");
					xamlMember = new XamlMember(this, "StandardCardVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_364_TestCardWrapper_StandardCardVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "AFOQTTBASPrep.Views.TestCardWrapper.SpecialCardVisibility":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("AFOQTTBASPrep.Views.TestCardWrapper");
					xamlMember = new XamlMember(this, "SpecialCardVisibility", "Microsoft.UI.Xaml.Visibility");
					xamlMember.Getter = get_365_TestCardWrapper_SpecialCardVisibility;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember = new XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
					xamlMember.Getter = get_366_TreeViewNode_Children;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember = new XamlMember(this, "Content", "Object");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_367_TreeViewNode_Content;
					xamlMember.Setter = set_367_TreeViewNode_Content;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember = new XamlMember(this, "Depth", "Int32");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_368_TreeViewNode_Depth;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember = new XamlMember(this, "HasChildren", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_369_TreeViewNode_HasChildren;
					xamlMember.SetIsReadOnly();
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
					xamlMember.Getter = get_370_TreeViewNode_HasUnrealizedChildren;
					xamlMember.Setter = set_370_TreeViewNode_HasUnrealizedChildren;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
					xamlMember.SetIsDependencyProperty();
					xamlMember.Getter = get_371_TreeViewNode_IsExpanded;
					xamlMember.Setter = set_371_TreeViewNode_IsExpanded;
					break;
				}
				
				case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
				{
					XamlUserType builtinHelperType =  (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember = new XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
					xamlMember.Getter = get_372_TreeViewNode_Parent;
					xamlMember.SetIsReadOnly();
					break;
				}
			}
			return xamlMember;
		}
    }
}
