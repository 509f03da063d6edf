namespace AFOQTTBASPrep.AFOQTTBASPrep_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders => _otherProviders ??= new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>() { new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider()};
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType otherType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType returnValue = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider otherProvider in OtherProviders)
            {
                otherType = otherProvider.GetXamlType(typeName);
                if (otherType != null)
                {
                    if (otherType.IsConstructible)
                    {
                        return otherType;
                    }
                    returnValue = otherType;
                }
            }
            return returnValue;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType otherType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType returnValue = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider otherProvider in OtherProviders)
            {
                otherType = otherProvider.GetXamlType(type);
                if (otherType != null)
                {
                    if (otherType.IsConstructible)
                    {
                        return otherType;
                    }
                    returnValue = otherType;
                }
            }
            return returnValue;
        }
        private object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }
        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (bool)Value;
        }
        private object get_1_FractionControl_Numerator(object instance)
        {
            return (string)((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Numerator;
        }
        private void set_1_FractionControl_Numerator(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Numerator = (string)Value;
        }
        private object get_2_FractionControl_Denominator(object instance)
        {
            return (string)((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Denominator;
        }
        private void set_2_FractionControl_Denominator(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Denominator = (string)Value;
        }
        private object get_3_FractionControl_BaseFontSize(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).BaseFontSize;
        }
        private void set_3_FractionControl_BaseFontSize(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).BaseFontSize = (double)Value;
        }
        private object get_4_FractionControl_TextScaleFactor(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).TextScaleFactor;
        }
        private void set_4_FractionControl_TextScaleFactor(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).TextScaleFactor = (double)Value;
        }
        private object get_5_FractionControl_FractionIdentifier(object instance)
        {
            return (string)((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).FractionIdentifier;
        }
        private object get_6_MathExpressionControl_MathExpression(object instance)
        {
            return (global::AFOQTTBASPrep.Extensions.Math.MathExpression)((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).MathExpression;
        }
        private void set_6_MathExpressionControl_MathExpression(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).MathExpression = (global::AFOQTTBASPrep.Extensions.Math.MathExpression)Value;
        }
        private object get_7_MathExpressionControl_BaseFontSize(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).BaseFontSize;
        }
        private void set_7_MathExpressionControl_BaseFontSize(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).BaseFontSize = (double)Value;
        }
        private object get_8_MathExpressionControl_TextScaleFactor(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).TextScaleFactor;
        }
        private void set_8_MathExpressionControl_TextScaleFactor(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).TextScaleFactor = (double)Value;
        }
        private object get_9_MatrixControl_Elements(object instance)
        {
            return (string[][])((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).Elements;
        }
        private void set_9_MatrixControl_Elements(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).Elements = (string[][])Value;
        }
        private object get_10_Array_IsFixedSize(object instance)
        {
            return (bool)((global::System.Array)instance).IsFixedSize;
        }
        private object get_11_Array_IsReadOnly(object instance)
        {
            return (bool)((global::System.Array)instance).IsReadOnly;
        }
        private object get_12_Array_IsSynchronized(object instance)
        {
            return (bool)((global::System.Array)instance).IsSynchronized;
        }
        private object get_13_Array_Length(object instance)
        {
            return (int)((global::System.Array)instance).Length;
        }
        private object get_14_Array_LongLength(object instance)
        {
            return (long)((global::System.Array)instance).LongLength;
        }
        private object get_15_Array_Rank(object instance)
        {
            return (int)((global::System.Array)instance).Rank;
        }
        private object get_16_Array_SyncRoot(object instance)
        {
            return (object)((global::System.Array)instance).SyncRoot;
        }
        private object get_17_MatrixControl_BaseFontSize(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).BaseFontSize;
        }
        private void set_17_MatrixControl_BaseFontSize(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).BaseFontSize = (double)Value;
        }
        private object get_18_MatrixControl_TextScaleFactor(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).TextScaleFactor;
        }
        private void set_18_MatrixControl_TextScaleFactor(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).TextScaleFactor = (double)Value;
        }
        private object get_19_MatrixControl_Dimensions(object instance)
        {
            return (global::AFOQTTBASPrep.Extensions.Math.MatrixDimensions)((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).Dimensions;
        }
        private object get_20_MatrixControl_AccessibleDescription(object instance)
        {
            return (string)((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).AccessibleDescription;
        }
        private object get_21_MatrixControl_RequiredFitScale(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).RequiredFitScale;
        }
        private object get_22_MatrixControl_RenderedFontSize(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).RenderedFontSize;
        }
        private object get_23_MatrixControl_ContentScale(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).ContentScale;
        }
        private object get_24_AccountView_UseOnboardingAuthLayout(object instance)
        {
            return (bool)((global::AFOQTTBASPrep.Views.Account.AccountView)instance).UseOnboardingAuthLayout;
        }
        private void set_24_AccountView_UseOnboardingAuthLayout(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Account.AccountView)instance).UseOnboardingAuthLayout = (bool)Value;
        }
        private object get_25_SyllabusView_ViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.MainViewModel)((global::AFOQTTBASPrep.Views.SyllabusView)instance).ViewModel;
        }
        private void set_25_SyllabusView_ViewModel(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.SyllabusView)instance).ViewModel = (global::AFOQTTBASPrep.ViewModels.MainViewModel)Value;
        }
        private object get_26_SyllabusView_SyllabusViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.SyllabusViewModel)((global::AFOQTTBASPrep.Views.SyllabusView)instance).SyllabusViewModel;
        }
        private object get_27_LessonSelectionView_ViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.LessonSelectionViewModel)((global::AFOQTTBASPrep.Views.LessonSelectionView)instance).ViewModel;
        }
        private object get_28_LessonView_ViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.LessonViewModel)((global::AFOQTTBASPrep.Views.LessonView)instance).ViewModel;
        }
        private object get_29_FlashcardSelection_FlashcardCellOptions(object instance)
        {
            return (global::System.Collections.Generic.IReadOnlyList<global::AFOQTTBASPrep.Models.FlashcardCellOption>)((global::AFOQTTBASPrep.Views.FlashcardSelection)instance).FlashcardCellOptions;
        }
        private void set_29_FlashcardSelection_FlashcardCellOptions(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.FlashcardSelection)instance).FlashcardCellOptions = (global::System.Collections.Generic.IReadOnlyList<global::AFOQTTBASPrep.Models.FlashcardCellOption>)Value;
        }
        private object get_30_FlashcardSelection_ViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.FlashcardSelectionViewModel)((global::AFOQTTBASPrep.Views.FlashcardSelection)instance).ViewModel;
        }
        private object get_31_TestsView_IsFullTbasEntryInFlight(object instance)
        {
            return (bool)((global::AFOQTTBASPrep.Views.TestsView)instance).IsFullTbasEntryInFlight;
        }
        private object get_32_TestsView_IsFullAfoqtEntryInFlight(object instance)
        {
            return (bool)((global::AFOQTTBASPrep.Views.TestsView)instance).IsFullAfoqtEntryInFlight;
        }
        private object get_33_TestsView_ViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.MainViewModel)((global::AFOQTTBASPrep.Views.TestsView)instance).ViewModel;
        }
        private object get_34_UserProgressView_ViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.UserProgressViewModel)((global::AFOQTTBASPrep.Views.UserProgressView)instance).ViewModel;
        }
        private object get_35_MainWindow_ViewModel(object instance)
        {
            return (global::AFOQTTBASPrep.ViewModels.MainViewModel)((global::AFOQTTBASPrep.MainWindow)instance).ViewModel;
        }
        private object get_36_InfoBar_Content(object instance)
        {
            return (object)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
        }
        private void set_36_InfoBar_Content(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = (object)Value;
        }
        private object get_37_InfoBar_IsOpen(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
        }
        private void set_37_InfoBar_IsOpen(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (bool)Value;
        }
        private object get_38_InfoBar_IsClosable(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
        }
        private void set_38_InfoBar_IsClosable(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (bool)Value;
        }
        private object get_39_InfoBar_Severity(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
        }
        private void set_39_InfoBar_Severity(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
        }
        private object get_40_InfoBar_ActionButton(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
        }
        private void set_40_InfoBar_ActionButton(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
        }
        private object get_41_InfoBar_CloseButtonCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
        }
        private void set_41_InfoBar_CloseButtonCommand(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_42_InfoBar_CloseButtonCommandParameter(object instance)
        {
            return (object)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
        }
        private void set_42_InfoBar_CloseButtonCommandParameter(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = (object)Value;
        }
        private object get_43_InfoBar_CloseButtonStyle(object instance)
        {
            return (global::Microsoft.UI.Xaml.Style)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
        }
        private void set_43_InfoBar_CloseButtonStyle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }
        private object get_44_InfoBar_ContentTemplate(object instance)
        {
            return (global::Microsoft.UI.Xaml.DataTemplate)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
        }
        private void set_44_InfoBar_ContentTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_45_InfoBar_IconSource(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.IconSource)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
        }
        private void set_45_InfoBar_IconSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        private object get_46_InfoBar_IsIconVisible(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
        }
        private void set_46_InfoBar_IsIconVisible(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (bool)Value;
        }
        private object get_47_InfoBar_Message(object instance)
        {
            return (string)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
        }
        private void set_47_InfoBar_Message(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (string)Value;
        }
        private object get_48_InfoBar_TemplateSettings(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
        }
        private object get_49_InfoBar_Title(object instance)
        {
            return (string)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
        }
        private void set_49_InfoBar_Title(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (string)Value;
        }
        private object get_50_ProgressRing_IsActive(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }
        private void set_50_ProgressRing_IsActive(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (bool)Value;
        }
        private object get_51_ProgressRing_IsIndeterminate(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }
        private void set_51_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (bool)Value;
        }
        private object get_52_ProgressRing_Maximum(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }
        private void set_52_ProgressRing_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (double)Value;
        }
        private object get_53_ProgressRing_Minimum(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }
        private void set_53_ProgressRing_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (double)Value;
        }
        private object get_54_ProgressRing_TemplateSettings(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }
        private object get_55_ProgressRing_Value(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }
        private void set_55_ProgressRing_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (double)Value;
        }
        private object get_56_AccountSettingsView_CurrentGuestAuthMode(object instance)
        {
            return (global::AFOQTTBASPrep.Models.GuestAuthModeOption)((global::AFOQTTBASPrep.Views.Account.AccountSettingsView)instance).CurrentGuestAuthMode;
        }
        private object get_57_AccountSettingsView_UseOnboardingAuthLayout(object instance)
        {
            return (bool)((global::AFOQTTBASPrep.Views.Account.AccountSettingsView)instance).UseOnboardingAuthLayout;
        }
        private void set_57_AccountSettingsView_UseOnboardingAuthLayout(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Account.AccountSettingsView)instance).UseOnboardingAuthLayout = (bool)Value;
        }
        private object get_58_AnswerCellControl_AnswerText(object instance)
        {
            return (string)((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerText;
        }
        private void set_58_AnswerCellControl_AnswerText(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerText = (string)Value;
        }
        private object get_59_AnswerCellControl_AnswerData(object instance)
        {
            return (global::AFOQTTBASPrep.Models.ReviewQuestionAnswer)((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerData;
        }
        private void set_59_AnswerCellControl_AnswerData(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerData = (global::AFOQTTBASPrep.Models.ReviewQuestionAnswer)Value;
        }
        private object get_60_AnswerCellControl_State(object instance)
        {
            return (global::AFOQTTBASPrep.Views.AnswerUIVisualState)((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).State;
        }
        private void set_60_AnswerCellControl_State(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).State = (global::AFOQTTBASPrep.Views.AnswerUIVisualState)Value;
        }
        private object get_61_AnswerCellControl_AnswerId(object instance)
        {
            return (string)((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerId;
        }
        private void set_61_AnswerCellControl_AnswerId(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerId = (string)Value;
        }
        private object get_62_AnswerCellControl_IsCorrect(object instance)
        {
            return (bool)((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).IsCorrect;
        }
        private void set_62_AnswerCellControl_IsCorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).IsCorrect = (bool)Value;
        }
        private object get_63_ProgressBar_IsIndeterminate(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
        }
        private void set_63_ProgressBar_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (bool)Value;
        }
        private object get_64_ProgressBar_ShowError(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
        }
        private void set_64_ProgressBar_ShowError(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (bool)Value;
        }
        private object get_65_ProgressBar_ShowPaused(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
        }
        private void set_65_ProgressBar_ShowPaused(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (bool)Value;
        }
        private object get_66_ProgressBar_TemplateSettings(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings)((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
        }
        private object get_67_CloudView_CloudType(object instance)
        {
            return (global::AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType)((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudType;
        }
        private void set_67_CloudView_CloudType(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudType = (global::AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType)Value;
        }
        private object get_68_CloudView_CloudSize(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudSize;
        }
        private void set_68_CloudView_CloudSize(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudSize = (double)Value;
        }
        private object get_69_CloudView_CloudLayer(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudLayer;
        }
        private void set_69_CloudView_CloudLayer(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudLayer = (int)Value;
        }
        private object get_70_ContentUpdatePromptView_DidInstallContentSuccessfully(object instance)
        {
            return (bool)((global::AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView)instance).DidInstallContentSuccessfully;
        }
        private object get_71_ContentUpdatePromptView_WasSkipped(object instance)
        {
            return (bool)((global::AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView)instance).WasSkipped;
        }
        private object get_72_DifficultyProgressBarMulti_TotalExpectedQuestions(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).TotalExpectedQuestions;
        }
        private void set_72_DifficultyProgressBarMulti_TotalExpectedQuestions(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).TotalExpectedQuestions = (int)Value;
        }
        private object get_73_DifficultyProgressBarMulti_EasyCorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrect;
        }
        private void set_73_DifficultyProgressBarMulti_EasyCorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrect = (int)Value;
        }
        private object get_74_DifficultyProgressBarMulti_EasyIncorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrect;
        }
        private void set_74_DifficultyProgressBarMulti_EasyIncorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrect = (int)Value;
        }
        private object get_75_DifficultyProgressBarMulti_ModerateCorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrect;
        }
        private void set_75_DifficultyProgressBarMulti_ModerateCorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrect = (int)Value;
        }
        private object get_76_DifficultyProgressBarMulti_ModerateIncorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrect;
        }
        private void set_76_DifficultyProgressBarMulti_ModerateIncorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrect = (int)Value;
        }
        private object get_77_DifficultyProgressBarMulti_HardCorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrect;
        }
        private void set_77_DifficultyProgressBarMulti_HardCorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrect = (int)Value;
        }
        private object get_78_DifficultyProgressBarMulti_HardIncorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrect;
        }
        private void set_78_DifficultyProgressBarMulti_HardIncorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrect = (int)Value;
        }
        private object get_79_DifficultyProgressBarMulti_VeryHardCorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrect;
        }
        private void set_79_DifficultyProgressBarMulti_VeryHardCorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrect = (int)Value;
        }
        private object get_80_DifficultyProgressBarMulti_VeryHardIncorrect(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrect;
        }
        private void set_80_DifficultyProgressBarMulti_VeryHardIncorrect(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrect = (int)Value;
        }
        private object get_81_DifficultyProgressBarMulti_EasyCorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrectHeight;
        }
        private object get_82_DifficultyProgressBarMulti_EasyIncorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrectHeight;
        }
        private object get_83_DifficultyProgressBarMulti_EasyCorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrectVisibility;
        }
        private object get_84_DifficultyProgressBarMulti_EasyIncorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrectVisibility;
        }
        private object get_85_DifficultyProgressBarMulti_ModerateCorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrectHeight;
        }
        private object get_86_DifficultyProgressBarMulti_ModerateIncorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrectHeight;
        }
        private object get_87_DifficultyProgressBarMulti_ModerateCorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrectVisibility;
        }
        private object get_88_DifficultyProgressBarMulti_ModerateIncorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrectVisibility;
        }
        private object get_89_DifficultyProgressBarMulti_HardCorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrectHeight;
        }
        private object get_90_DifficultyProgressBarMulti_HardIncorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrectHeight;
        }
        private object get_91_DifficultyProgressBarMulti_HardCorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrectVisibility;
        }
        private object get_92_DifficultyProgressBarMulti_HardIncorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrectVisibility;
        }
        private object get_93_DifficultyProgressBarMulti_VeryHardCorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrectHeight;
        }
        private object get_94_DifficultyProgressBarMulti_VeryHardIncorrectHeight(object instance)
        {
            return (double)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrectHeight;
        }
        private object get_95_DifficultyProgressBarMulti_VeryHardCorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrectVisibility;
        }
        private object get_96_DifficultyProgressBarMulti_VeryHardIncorrectVisibility(object instance)
        {
            return (global::Microsoft.UI.Xaml.Visibility)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrectVisibility;
        }
        private object get_97_DifficultyProgressBarSingle_TotalQuestions(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).TotalQuestions;
        }
        private void set_97_DifficultyProgressBarSingle_TotalQuestions(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).TotalQuestions = (int)Value;
        }
        private object get_98_DifficultyProgressBarSingle_CorrectQuestions(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).CorrectQuestions;
        }
        private void set_98_DifficultyProgressBarSingle_CorrectQuestions(object instance, object Value)
        {
            ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).CorrectQuestions = (int)Value;
        }
        private object get_99_DifficultyProgressBarSingle_IncorrectQuestions(object instance)
        {
            return (int)((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).IncorrectQuestions;
        }
    }
}
