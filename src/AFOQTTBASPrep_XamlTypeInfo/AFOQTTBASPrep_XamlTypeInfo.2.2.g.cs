#pragma warning disable 1591

namespace AFOQTTBASPrep.AFOQTTBASPrep_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    var otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();

                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider moreProviders;
                    moreProviders = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(moreProviders);

                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType incompleteType = null;

            foreach (var provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(typeName);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    else
                    {
                        incompleteType = xamlType;
                    }
                }
            }
            return incompleteType;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType incompleteType = null;

            foreach (var provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(type);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    else
                    {
                        incompleteType = xamlType;
                    }
                }
            }
            return incompleteType;
        }
// 0    Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources
            private object get_0_XamlControlsResources_UseCompactResources(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
                }

            private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (bool)Value;
                }
// 1    AFOQTTBASPrep.Extensions.Math.FractionControl.Numerator
            private object get_1_FractionControl_Numerator(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Numerator;
                }

            private void set_1_FractionControl_Numerator(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Numerator = (string)Value;
                }
// 2    AFOQTTBASPrep.Extensions.Math.FractionControl.Denominator
            private object get_2_FractionControl_Denominator(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Denominator;
                }

            private void set_2_FractionControl_Denominator(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).Denominator = (string)Value;
                }
// 3    AFOQTTBASPrep.Extensions.Math.FractionControl.BaseFontSize
            private object get_3_FractionControl_BaseFontSize(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).BaseFontSize;
                }

            private void set_3_FractionControl_BaseFontSize(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).BaseFontSize = (double)Value;
                }
// 4    AFOQTTBASPrep.Extensions.Math.FractionControl.TextScaleFactor
            private object get_4_FractionControl_TextScaleFactor(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).TextScaleFactor;
                }

            private void set_4_FractionControl_TextScaleFactor(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).TextScaleFactor = (double)Value;
                }
// 5    AFOQTTBASPrep.Extensions.Math.FractionControl.FractionIdentifier
            private object get_5_FractionControl_FractionIdentifier(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.FractionControl)instance).FractionIdentifier;
                }
// 6    AFOQTTBASPrep.Extensions.Math.MathExpressionControl.MathExpression
            private object get_6_MathExpressionControl_MathExpression(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).MathExpression;
                }

            private void set_6_MathExpressionControl_MathExpression(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).MathExpression = (global::AFOQTTBASPrep.Extensions.Math.MathExpression)Value;
                }
// 7    AFOQTTBASPrep.Extensions.Math.MathExpressionControl.BaseFontSize
            private object get_7_MathExpressionControl_BaseFontSize(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).BaseFontSize;
                }

            private void set_7_MathExpressionControl_BaseFontSize(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).BaseFontSize = (double)Value;
                }
// 8    AFOQTTBASPrep.Extensions.Math.MathExpressionControl.TextScaleFactor
            private object get_8_MathExpressionControl_TextScaleFactor(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).TextScaleFactor;
                }

            private void set_8_MathExpressionControl_TextScaleFactor(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.MathExpressionControl)instance).TextScaleFactor = (double)Value;
                }
// 9    AFOQTTBASPrep.Extensions.Math.MatrixControl.Elements
            private object get_9_MatrixControl_Elements(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).Elements;
                }

            private void set_9_MatrixControl_Elements(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).Elements = (string[][])Value;
                }
// 10    System.Array.IsFixedSize
            private object get_10_Array_IsFixedSize(object instance)
                {
                    return ((global::System.Array)instance).IsFixedSize;
                }
// 11    System.Array.IsReadOnly
            private object get_11_Array_IsReadOnly(object instance)
                {
                    return ((global::System.Array)instance).IsReadOnly;
                }
// 12    System.Array.IsSynchronized
            private object get_12_Array_IsSynchronized(object instance)
                {
                    return ((global::System.Array)instance).IsSynchronized;
                }
// 13    System.Array.Length
            private object get_13_Array_Length(object instance)
                {
                    return ((global::System.Array)instance).Length;
                }
// 14    System.Array.LongLength
            private object get_14_Array_LongLength(object instance)
                {
                    return ((global::System.Array)instance).LongLength;
                }
// 15    System.Array.Rank
            private object get_15_Array_Rank(object instance)
                {
                    return ((global::System.Array)instance).Rank;
                }
// 16    System.Array.SyncRoot
            private object get_16_Array_SyncRoot(object instance)
                {
                    return ((global::System.Array)instance).SyncRoot;
                }
// 17    AFOQTTBASPrep.Extensions.Math.MatrixControl.BaseFontSize
            private object get_17_MatrixControl_BaseFontSize(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).BaseFontSize;
                }

            private void set_17_MatrixControl_BaseFontSize(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).BaseFontSize = (double)Value;
                }
// 18    AFOQTTBASPrep.Extensions.Math.MatrixControl.TextScaleFactor
            private object get_18_MatrixControl_TextScaleFactor(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).TextScaleFactor;
                }

            private void set_18_MatrixControl_TextScaleFactor(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).TextScaleFactor = (double)Value;
                }
// 19    AFOQTTBASPrep.Extensions.Math.MatrixControl.Dimensions
            private object get_19_MatrixControl_Dimensions(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).Dimensions;
                }
// 20    AFOQTTBASPrep.Extensions.Math.MatrixControl.AccessibleDescription
            private object get_20_MatrixControl_AccessibleDescription(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).AccessibleDescription;
                }
// 21    AFOQTTBASPrep.Extensions.Math.MatrixControl.RequiredFitScale
            private object get_21_MatrixControl_RequiredFitScale(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).RequiredFitScale;
                }
// 22    AFOQTTBASPrep.Extensions.Math.MatrixControl.RenderedFontSize
            private object get_22_MatrixControl_RenderedFontSize(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).RenderedFontSize;
                }
// 23    AFOQTTBASPrep.Extensions.Math.MatrixControl.ContentScale
            private object get_23_MatrixControl_ContentScale(object instance)
                {
                    return ((global::AFOQTTBASPrep.Extensions.Math.MatrixControl)instance).ContentScale;
                }
// 24    AFOQTTBASPrep.Views.Account.AccountView.UseOnboardingAuthLayout
            private object get_24_AccountView_UseOnboardingAuthLayout(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Account.AccountView)instance).UseOnboardingAuthLayout;
                }

            private void set_24_AccountView_UseOnboardingAuthLayout(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Account.AccountView)instance).UseOnboardingAuthLayout = (bool)Value;
                }
// 25    AFOQTTBASPrep.Views.SyllabusView.ViewModel
            private object get_25_SyllabusView_ViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.SyllabusView)instance).ViewModel;
                }

            private void set_25_SyllabusView_ViewModel(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.SyllabusView)instance).ViewModel = (global::AFOQTTBASPrep.ViewModels.MainViewModel)Value;
                }
// 26    AFOQTTBASPrep.Views.SyllabusView.SyllabusViewModel
            private object get_26_SyllabusView_SyllabusViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.SyllabusView)instance).SyllabusViewModel;
                }
// 27    AFOQTTBASPrep.Views.LessonSelectionView.ViewModel
            private object get_27_LessonSelectionView_ViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.LessonSelectionView)instance).ViewModel;
                }
// 28    AFOQTTBASPrep.Views.LessonView.ViewModel
            private object get_28_LessonView_ViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.LessonView)instance).ViewModel;
                }
// 29    AFOQTTBASPrep.Views.FlashcardSelection.FlashcardCellOptions
            private object get_29_FlashcardSelection_FlashcardCellOptions(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.FlashcardSelection)instance).FlashcardCellOptions;
                }

            private void set_29_FlashcardSelection_FlashcardCellOptions(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.FlashcardSelection)instance).FlashcardCellOptions = (global::System.Collections.Generic.IReadOnlyList<global::AFOQTTBASPrep.Models.FlashcardCellOption>)Value;
                }
// 30    AFOQTTBASPrep.Views.FlashcardSelection.ViewModel
            private object get_30_FlashcardSelection_ViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.FlashcardSelection)instance).ViewModel;
                }
// 31    AFOQTTBASPrep.Views.TestsView.ViewModel
            private object get_31_TestsView_ViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.TestsView)instance).ViewModel;
                }
// 32    AFOQTTBASPrep.Views.UserProgressView.ViewModel
            private object get_32_UserProgressView_ViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.UserProgressView)instance).ViewModel;
                }
// 33    AFOQTTBASPrep.MainWindow.ViewModel
            private object get_33_MainWindow_ViewModel(object instance)
                {
                    return ((global::AFOQTTBASPrep.MainWindow)instance).ViewModel;
                }
// 34    Microsoft.UI.Xaml.Controls.InfoBar.Content
            private object get_34_InfoBar_Content(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
                }

            private void set_34_InfoBar_Content(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = (object)Value;
                }
// 35    Microsoft.UI.Xaml.Controls.InfoBar.IsOpen
            private object get_35_InfoBar_IsOpen(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
                }

            private void set_35_InfoBar_IsOpen(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (bool)Value;
                }
// 36    Microsoft.UI.Xaml.Controls.InfoBar.IsClosable
            private object get_36_InfoBar_IsClosable(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
                }

            private void set_36_InfoBar_IsClosable(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (bool)Value;
                }
// 37    Microsoft.UI.Xaml.Controls.InfoBar.Severity
            private object get_37_InfoBar_Severity(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
                }

            private void set_37_InfoBar_Severity(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
                }
// 38    Microsoft.UI.Xaml.Controls.InfoBar.ActionButton
            private object get_38_InfoBar_ActionButton(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
                }

            private void set_38_InfoBar_ActionButton(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
                }
// 39    Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand
            private object get_39_InfoBar_CloseButtonCommand(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
                }

            private void set_39_InfoBar_CloseButtonCommand(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
                }
// 40    Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter
            private object get_40_InfoBar_CloseButtonCommandParameter(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
                }

            private void set_40_InfoBar_CloseButtonCommandParameter(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = (object)Value;
                }
// 41    Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle
            private object get_41_InfoBar_CloseButtonStyle(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
                }

            private void set_41_InfoBar_CloseButtonStyle(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
                }
// 42    Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate
            private object get_42_InfoBar_ContentTemplate(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
                }

            private void set_42_InfoBar_ContentTemplate(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
                }
// 43    Microsoft.UI.Xaml.Controls.InfoBar.IconSource
            private object get_43_InfoBar_IconSource(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
                }

            private void set_43_InfoBar_IconSource(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
                }
// 44    Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible
            private object get_44_InfoBar_IsIconVisible(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
                }

            private void set_44_InfoBar_IsIconVisible(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (bool)Value;
                }
// 45    Microsoft.UI.Xaml.Controls.InfoBar.Message
            private object get_45_InfoBar_Message(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
                }

            private void set_45_InfoBar_Message(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (string)Value;
                }
// 46    Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings
            private object get_46_InfoBar_TemplateSettings(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
                }
// 47    Microsoft.UI.Xaml.Controls.InfoBar.Title
            private object get_47_InfoBar_Title(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
                }

            private void set_47_InfoBar_Title(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (string)Value;
                }
// 48    Microsoft.UI.Xaml.Controls.ProgressRing.IsActive
            private object get_48_ProgressRing_IsActive(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
                }

            private void set_48_ProgressRing_IsActive(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (bool)Value;
                }
// 49    Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate
            private object get_49_ProgressRing_IsIndeterminate(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
                }

            private void set_49_ProgressRing_IsIndeterminate(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (bool)Value;
                }
// 50    Microsoft.UI.Xaml.Controls.ProgressRing.Maximum
            private object get_50_ProgressRing_Maximum(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
                }

            private void set_50_ProgressRing_Maximum(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (double)Value;
                }
// 51    Microsoft.UI.Xaml.Controls.ProgressRing.Minimum
            private object get_51_ProgressRing_Minimum(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
                }

            private void set_51_ProgressRing_Minimum(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (double)Value;
                }
// 52    Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings
            private object get_52_ProgressRing_TemplateSettings(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
                }
// 53    Microsoft.UI.Xaml.Controls.ProgressRing.Value
            private object get_53_ProgressRing_Value(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
                }

            private void set_53_ProgressRing_Value(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (double)Value;
                }
// 54    AFOQTTBASPrep.Views.Account.AccountSettingsView.CurrentGuestAuthMode
            private object get_54_AccountSettingsView_CurrentGuestAuthMode(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Account.AccountSettingsView)instance).CurrentGuestAuthMode;
                }
// 55    AFOQTTBASPrep.Views.Account.AccountSettingsView.UseOnboardingAuthLayout
            private object get_55_AccountSettingsView_UseOnboardingAuthLayout(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Account.AccountSettingsView)instance).UseOnboardingAuthLayout;
                }

            private void set_55_AccountSettingsView_UseOnboardingAuthLayout(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Account.AccountSettingsView)instance).UseOnboardingAuthLayout = (bool)Value;
                }
// 56    AFOQTTBASPrep.Views.AnswerCellControl.AnswerText
            private object get_56_AnswerCellControl_AnswerText(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerText;
                }

            private void set_56_AnswerCellControl_AnswerText(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerText = (string)Value;
                }
// 57    AFOQTTBASPrep.Views.AnswerCellControl.AnswerData
            private object get_57_AnswerCellControl_AnswerData(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerData;
                }

            private void set_57_AnswerCellControl_AnswerData(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerData = (global::AFOQTTBASPrep.Models.ReviewQuestionAnswer)Value;
                }
// 58    AFOQTTBASPrep.Views.AnswerCellControl.State
            private object get_58_AnswerCellControl_State(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).State;
                }

            private void set_58_AnswerCellControl_State(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).State = (global::AFOQTTBASPrep.Views.AnswerUIVisualState)Value;
                }
// 59    AFOQTTBASPrep.Views.AnswerCellControl.AnswerId
            private object get_59_AnswerCellControl_AnswerId(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerId;
                }

            private void set_59_AnswerCellControl_AnswerId(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).AnswerId = (string)Value;
                }
// 60    AFOQTTBASPrep.Views.AnswerCellControl.IsCorrect
            private object get_60_AnswerCellControl_IsCorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).IsCorrect;
                }

            private void set_60_AnswerCellControl_IsCorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.AnswerCellControl)instance).IsCorrect = (bool)Value;
                }
// 61    Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate
            private object get_61_ProgressBar_IsIndeterminate(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
                }

            private void set_61_ProgressBar_IsIndeterminate(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (bool)Value;
                }
// 62    Microsoft.UI.Xaml.Controls.ProgressBar.ShowError
            private object get_62_ProgressBar_ShowError(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
                }

            private void set_62_ProgressBar_ShowError(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (bool)Value;
                }
// 63    Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused
            private object get_63_ProgressBar_ShowPaused(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
                }

            private void set_63_ProgressBar_ShowPaused(object instance, object Value)
                {
                    ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (bool)Value;
                }
// 64    Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings
            private object get_64_ProgressBar_TemplateSettings(object instance)
                {
                    return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
                }
// 65    AFOQTTBASPrep.Views.Controls.CloudView.CloudType
            private object get_65_CloudView_CloudType(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudType;
                }

            private void set_65_CloudView_CloudType(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudType = (global::AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType)Value;
                }
// 66    AFOQTTBASPrep.Views.Controls.CloudView.CloudSize
            private object get_66_CloudView_CloudSize(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudSize;
                }

            private void set_66_CloudView_CloudSize(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudSize = (double)Value;
                }
// 67    AFOQTTBASPrep.Views.Controls.CloudView.CloudLayer
            private object get_67_CloudView_CloudLayer(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudLayer;
                }

            private void set_67_CloudView_CloudLayer(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.CloudView)instance).CloudLayer = (int)Value;
                }
// 68    AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView.DidInstallContentSuccessfully
            private object get_68_ContentUpdatePromptView_DidInstallContentSuccessfully(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView)instance).DidInstallContentSuccessfully;
                }
// 69    AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView.WasSkipped
            private object get_69_ContentUpdatePromptView_WasSkipped(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.ContentUpdatePromptView)instance).WasSkipped;
                }
// 70    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.TotalExpectedQuestions
            private object get_70_DifficultyProgressBarMulti_TotalExpectedQuestions(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).TotalExpectedQuestions;
                }

            private void set_70_DifficultyProgressBarMulti_TotalExpectedQuestions(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).TotalExpectedQuestions = (int)Value;
                }
// 71    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyCorrect
            private object get_71_DifficultyProgressBarMulti_EasyCorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrect;
                }

            private void set_71_DifficultyProgressBarMulti_EasyCorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrect = (int)Value;
                }
// 72    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyIncorrect
            private object get_72_DifficultyProgressBarMulti_EasyIncorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrect;
                }

            private void set_72_DifficultyProgressBarMulti_EasyIncorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrect = (int)Value;
                }
// 73    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateCorrect
            private object get_73_DifficultyProgressBarMulti_ModerateCorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrect;
                }

            private void set_73_DifficultyProgressBarMulti_ModerateCorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrect = (int)Value;
                }
// 74    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateIncorrect
            private object get_74_DifficultyProgressBarMulti_ModerateIncorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrect;
                }

            private void set_74_DifficultyProgressBarMulti_ModerateIncorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrect = (int)Value;
                }
// 75    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardCorrect
            private object get_75_DifficultyProgressBarMulti_HardCorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrect;
                }

            private void set_75_DifficultyProgressBarMulti_HardCorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrect = (int)Value;
                }
// 76    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardIncorrect
            private object get_76_DifficultyProgressBarMulti_HardIncorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrect;
                }

            private void set_76_DifficultyProgressBarMulti_HardIncorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrect = (int)Value;
                }
// 77    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardCorrect
            private object get_77_DifficultyProgressBarMulti_VeryHardCorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrect;
                }

            private void set_77_DifficultyProgressBarMulti_VeryHardCorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrect = (int)Value;
                }
// 78    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardIncorrect
            private object get_78_DifficultyProgressBarMulti_VeryHardIncorrect(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrect;
                }

            private void set_78_DifficultyProgressBarMulti_VeryHardIncorrect(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrect = (int)Value;
                }
// 79    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyCorrectHeight
            private object get_79_DifficultyProgressBarMulti_EasyCorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrectHeight;
                }
// 80    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyIncorrectHeight
            private object get_80_DifficultyProgressBarMulti_EasyIncorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrectHeight;
                }
// 81    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyCorrectVisibility
            private object get_81_DifficultyProgressBarMulti_EasyCorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrectVisibility;
                }
// 82    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.EasyIncorrectVisibility
            private object get_82_DifficultyProgressBarMulti_EasyIncorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrectVisibility;
                }
// 83    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateCorrectHeight
            private object get_83_DifficultyProgressBarMulti_ModerateCorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrectHeight;
                }
// 84    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateIncorrectHeight
            private object get_84_DifficultyProgressBarMulti_ModerateIncorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrectHeight;
                }
// 85    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateCorrectVisibility
            private object get_85_DifficultyProgressBarMulti_ModerateCorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrectVisibility;
                }
// 86    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.ModerateIncorrectVisibility
            private object get_86_DifficultyProgressBarMulti_ModerateIncorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrectVisibility;
                }
// 87    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardCorrectHeight
            private object get_87_DifficultyProgressBarMulti_HardCorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrectHeight;
                }
// 88    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardIncorrectHeight
            private object get_88_DifficultyProgressBarMulti_HardIncorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrectHeight;
                }
// 89    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardCorrectVisibility
            private object get_89_DifficultyProgressBarMulti_HardCorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrectVisibility;
                }
// 90    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.HardIncorrectVisibility
            private object get_90_DifficultyProgressBarMulti_HardIncorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrectVisibility;
                }
// 91    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardCorrectHeight
            private object get_91_DifficultyProgressBarMulti_VeryHardCorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrectHeight;
                }
// 92    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardIncorrectHeight
            private object get_92_DifficultyProgressBarMulti_VeryHardIncorrectHeight(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrectHeight;
                }
// 93    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardCorrectVisibility
            private object get_93_DifficultyProgressBarMulti_VeryHardCorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrectVisibility;
                }
// 94    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti.VeryHardIncorrectVisibility
            private object get_94_DifficultyProgressBarMulti_VeryHardIncorrectVisibility(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrectVisibility;
                }
// 95    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.TotalQuestions
            private object get_95_DifficultyProgressBarSingle_TotalQuestions(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).TotalQuestions;
                }

            private void set_95_DifficultyProgressBarSingle_TotalQuestions(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).TotalQuestions = (int)Value;
                }
// 96    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.CorrectQuestions
            private object get_96_DifficultyProgressBarSingle_CorrectQuestions(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).CorrectQuestions;
                }

            private void set_96_DifficultyProgressBarSingle_CorrectQuestions(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).CorrectQuestions = (int)Value;
                }
// 97    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.IncorrectQuestions
            private object get_97_DifficultyProgressBarSingle_IncorrectQuestions(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).IncorrectQuestions;
                }

            private void set_97_DifficultyProgressBarSingle_IncorrectQuestions(object instance, object Value)
                {
                    ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).IncorrectQuestions = (int)Value;
                }
// 98    AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle.DifficultyTitle
            private object get_98_DifficultyProgressBarSingle_DifficultyTitle(object instance)
                {
                    return ((global::AFOQTTBASPrep.Views.Controls.DifficultyProgressBarSingle)instance).DifficultyTitle;
                }
    }
}

#pragma warning restore 1591
