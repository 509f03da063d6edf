#pragma warning disable 108 // new keyword hiding
#pragma warning disable 67 // event never used
#pragma warning disable 169 // private field never used

namespace AFOQTTBASPrep.AFOQTTBASPrep_XamlTypeInfo {
    internal partial class XamlTypeInfoProvider {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex) {
            XamlSystemBaseType xamlType = null;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];
    
            switch(typeIndex) {
            case 0 : // Microsoft.UI.Xaml.Controls.XamlControlsResources
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    type.Activator = new Activator(Activate_0_XamlControlsResources);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_0_XamlControlsResources);
                    type.DictionaryAdd = new AddToDictionary(MapAdd_0_XamlControlsResources);
                    type.AddMemberName("UseCompactResources");
                    xamlType = type;
                }
                break;
            case 1 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 2 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 3 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 4 : // AFOQTTBASPrep.ScaleByBaselineConverter
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.Activator = new Activator(Activate_4_ScaleByBaselineConverter);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_4_ScaleByBaselineConverter);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 5 : // AFOQTTBASPrep.BoolToVisibilityConverter
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.Activator = new Activator(Activate_5_BoolToVisibilityConverter);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_5_BoolToVisibilityConverter);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 6 : // AFOQTTBASPrep.InvertedBoolToVisibilityConverter
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.Activator = new Activator(Activate_6_InvertedBoolToVisibilityConverter);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_6_InvertedBoolToVisibilityConverter);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 7 : // AFOQTTBASPrep.CellHexToAppBrushConverter
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.Activator = new Activator(Activate_7_CellHexToAppBrushConverter);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_7_CellHexToAppBrushConverter);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 8 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 9 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 10 : // AFOQTTBASPrep.Views.Controls.FractionControl
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_10_FractionControl);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_10_FractionControl);
                    type.AddMemberName("Numerator");
                    type.AddMemberName("Denominator");
                    type.AddMemberName("BaseFontSize");
                    type.AddMemberName("TextScaleFactor");
                    type.AddMemberName("FractionIdentifier");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 11 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 12 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 13 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 14 : // AFOQTTBASPrep.Views.Controls.MathExpressionControl
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_14_MathExpressionControl);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_14_MathExpressionControl);
                    type.AddMemberName("MathExpression");
                    type.AddMemberName("BaseFontSize");
                    type.AddMemberName("TextScaleFactor");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 15 : // MathExpression
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_15_MathExpression);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 16 : // AFOQTTBASPrep.Views.Controls.MatrixControl
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_16_MatrixControl);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_16_MatrixControl);
                    type.AddMemberName("Elements");
                    type.AddMemberName("BaseFontSize");
                    type.AddMemberName("TextScaleFactor");
                    type.AddMemberName("Dimensions");
                    type.AddMemberName("AccessibleDescription");
                    type.AddMemberName("RequiredFitScale");
                    type.AddMemberName("RenderedFontSize");
                    type.AddMemberName("ContentScale");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 17 :
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Array"));
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 18 : // System.Array
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_18_Array);
                    type.AddMemberName("IsFixedSize");
                    type.AddMemberName("IsReadOnly");
                    type.AddMemberName("IsSynchronized");
                    type.AddMemberName("Length");
                    type.AddMemberName("LongLength");
                    type.AddMemberName("Rank");
                    type.AddMemberName("SyncRoot");
                    xamlType = type;
                }
                break;
            case 19 :
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Array"));
                break;
            case 20 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 21 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 22 : // AFOQTTBASPrep.Views.Controls.GlobalModalHost
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_22_GlobalModalHost);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_22_GlobalModalHost);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 23 : // AFOQTTBASPrep.Views.HelpSupportView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_23_HelpSupportView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_23_HelpSupportView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 24 : // AFOQTTBASPrep.Views.Account.AccountView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_24_AccountView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_24_AccountView);
                    type.AddMemberName("UseOnboardingAuthLayout");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 25 : // AFOQTTBASPrep.Views.SyllabusView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_25_SyllabusView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_25_SyllabusView);
                    type.AddMemberName("ViewModel");
                    type.AddMemberName("SyllabusViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 26 : // AFOQTTBASPrep.ViewModels.MainViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_26_MainViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 27 : // CommunityToolkit.Mvvm.ComponentModel.ObservableObject
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_27_ObservableObject);
                    xamlType = type;
                }
                break;
            case 28 : // AFOQTTBASPrep.ViewModels.SyllabusViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_28_SyllabusViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 29 : // AFOQTTBASPrep.Views.LessonSelectionView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_29_LessonSelectionView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_29_LessonSelectionView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 30 : // AFOQTTBASPrep.ViewModels.LessonSelectionViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_30_LessonSelectionViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 31 : // AFOQTTBASPrep.Views.LessonView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_31_LessonView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_31_LessonView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 32 : // AFOQTTBASPrep.ViewModels.LessonViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_32_LessonViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 33 : // AFOQTTBASPrep.Views.FlashcardSelection
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_33_FlashcardSelection);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_33_FlashcardSelection);
                    type.AddMemberName("FlashcardCellOptions");
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 34 : // System.Collections.Generic.IReadOnlyList`1<T>
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, null);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_34_IReadOnlyList);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 35 : // AFOQTTBASPrep.ViewModels.FlashcardSelectionViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_35_FlashcardSelectionViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 36 : // AFOQTTBASPrep.Views.TestsView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_36_TestsView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_36_TestsView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 37 : // AFOQTTBASPrep.ViewModels.TestsViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_37_TestsViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 38 : // AFOQTTBASPrep.Views.UserProgressView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_38_UserProgressView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_38_UserProgressView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 39 : // AFOQTTBASPrep.ViewModels.UserProgressViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_39_UserProgressViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 40 : // AFOQTTBASPrep.MainWindow
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    type.Activator = new Activator(Activate_40_MainWindow);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_40_MainWindow);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 41 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 42 : // Microsoft.UI.Xaml.Controls.InfoBar
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = new Activator(Activate_42_InfoBar);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_42_InfoBar);
                    type.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    type.AddMemberName("Content");
                    type.AddMemberName("IsOpen");
                    type.AddMemberName("IsClosable");
                    type.AddMemberName("Severity");
                    type.AddMemberName("ActionButton");
                    type.AddMemberName("CloseButtonCommand");
                    type.AddMemberName("CloseButtonCommandParameter");
                    type.AddMemberName("CloseButtonStyle");
                    type.AddMemberName("ContentTemplate");
                    type.AddMemberName("IconSource");
                    type.AddMemberName("IsIconVisible");
                    type.AddMemberName("Message");
                    type.AddMemberName("TemplateSettings");
                    type.AddMemberName("Title");
                    xamlType = type;
                }
                break;
            case 43 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 44 : // Microsoft.UI.Xaml.Controls.InfoBarSeverity
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_44_InfoBarSeverity);
                    type.AddEnumValue("Informational", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    type.AddEnumValue("Success", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    type.AddEnumValue("Warning", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    type.AddEnumValue("Error", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    xamlType = type;
                }
                break;
            case 45 : // System.Enum
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_45_Enum);
                    xamlType = type;
                }
                break;
            case 46 : // System.ValueType
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_46_ValueType);
                    xamlType = type;
                }
                break;
            case 47 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 48 : // System.Windows.Input.ICommand
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, null);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_48_ICommand);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 49 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 50 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 51 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 52 : // Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_52_InfoBarTemplateSettings);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 53 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 54 : // Microsoft.UI.Xaml.Controls.ProgressRing
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    type.Activator = new Activator(Activate_54_ProgressRing);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_54_ProgressRing);
                    type.AddMemberName("IsActive");
                    type.AddMemberName("IsIndeterminate");
                    type.AddMemberName("Maximum");
                    type.AddMemberName("Minimum");
                    type.AddMemberName("TemplateSettings");
                    type.AddMemberName("Value");
                    xamlType = type;
                }
                break;
            case 55 : // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_55_ProgressRingTemplateSettings);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 56 : // AFOQTTBASPrep.Views.Account.AccountSettingsView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_56_AccountSettingsView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_56_AccountSettingsView);
                    type.AddMemberName("CurrentGuestAuthMode");
                    type.AddMemberName("UseOnboardingAuthLayout");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 57 : // AFOQTTBASPrep.Views.Account.AccountSettingsView+GuestAuthMode
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_57_GuestAuthMode);
                    type.AddEnumValue("SignIn", AFOQTTBASPrep.Views.Account.AccountSettingsView.GuestAuthMode.SignIn);
                    type.AddEnumValue("SignUp", AFOQTTBASPrep.Views.Account.AccountSettingsView.GuestAuthMode.SignUp);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 58 : // AFOQTTBASPrep.Views.Account.UpgradeMessageView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_58_UpgradeMessageView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_58_UpgradeMessageView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 59 : // AFOQTTBASPrep.Views.AnswerCellControl
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_59_AnswerCellControl);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_59_AnswerCellControl);
                    type.AddMemberName("AnswerText");
                    type.AddMemberName("AnswerData");
                    type.AddMemberName("State");
                    type.AddMemberName("AnswerId");
                    type.AddMemberName("IsCorrect");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 60 : // AFOQTTBASPrep.ReviewQuestionAnswer
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_60_ReviewQuestionAnswer);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 61 : // AFOQTTBASPrep.Views.AnswerUIVisualState
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_61_AnswerUIVisualState);
                    type.AddEnumValue("Normal", AFOQTTBASPrep.Views.AnswerUIVisualState.Normal);
                    type.AddEnumValue("Selected", AFOQTTBASPrep.Views.AnswerUIVisualState.Selected);
                    type.AddEnumValue("Correct", AFOQTTBASPrep.Views.AnswerUIVisualState.Correct);
                    type.AddEnumValue("Incorrect", AFOQTTBASPrep.Views.AnswerUIVisualState.Incorrect);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 62 : // Microsoft.UI.Xaml.Controls.ProgressBar
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                    type.Activator = new Activator(Activate_62_ProgressBar);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_62_ProgressBar);
                    type.AddMemberName("IsIndeterminate");
                    type.AddMemberName("ShowError");
                    type.AddMemberName("ShowPaused");
                    type.AddMemberName("TemplateSettings");
                    xamlType = type;
                }
                break;
            case 63 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 64 : // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_64_ProgressBarTemplateSettings);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 65 : // AFOQTTBASPrep.Views.AppUpdateNotificationView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_65_AppUpdateNotificationView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_65_AppUpdateNotificationView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 66 : // AFOQTTBASPrep.Views.Controls.CloudView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_66_CloudView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_66_CloudView);
                    type.AddMemberName("CloudType");
                    type.AddMemberName("CloudSize");
                    type.AddMemberName("CloudLayer");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 67 : // AFOQTTBASPrep.Views.Controls.CloudView+CloudVisualType
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_67_CloudVisualType);
                    type.AddEnumValue("Cumulus", AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Cumulus);
                    type.AddEnumValue("Story", AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Story);
                    type.AddEnumValue("Cirrus", AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Cirrus);
                    type.AddEnumValue("Thunder", AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Thunder);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 68 : // AFOQTTBASPrep.Views.Content.DownloadErrorView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_68_DownloadErrorView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_68_DownloadErrorView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 69 : // AFOQTTBASPrep.Views.Content.DownloadSuccessView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_69_DownloadSuccessView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_69_DownloadSuccessView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 70 : // AFOQTTBASPrep.Views.DownloadProgressView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_70_DownloadProgressView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_70_DownloadProgressView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 71 : // AFOQTTBASPrep.Views.Prompt.ContentUpdatePromptView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_71_ContentUpdatePromptView);
                    type.AddMemberName("DidInstallContentSuccessfully");
                    type.AddMemberName("WasSkipped");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 72 : // AFOQTTBASPrep.Views.Result.Controls.DifficultyProgressBarMulti
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_72_DifficultyProgressBarMulti);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_72_DifficultyProgressBarMulti);
                    type.AddMemberName("TotalExpectedQuestions");
                    type.AddMemberName("EasyCorrect");
                    type.AddMemberName("EasyIncorrect");
                    type.AddMemberName("ModerateCorrect");
                    type.AddMemberName("ModerateIncorrect");
                    type.AddMemberName("HardCorrect");
                    type.AddMemberName("HardIncorrect");
                    type.AddMemberName("VeryHardCorrect");
                    type.AddMemberName("VeryHardIncorrect");
                    type.AddMemberName("EasyCorrectHeight");
                    type.AddMemberName("EasyIncorrectHeight");
                    type.AddMemberName("EasyCorrectVisibility");
                    type.AddMemberName("EasyIncorrectVisibility");
                    type.AddMemberName("ModerateCorrectHeight");
                    type.AddMemberName("ModerateIncorrectHeight");
                    type.AddMemberName("ModerateCorrectVisibility");
                    type.AddMemberName("ModerateIncorrectVisibility");
                    type.AddMemberName("HardCorrectHeight");
                    type.AddMemberName("HardIncorrectHeight");
                    type.AddMemberName("HardCorrectVisibility");
                    type.AddMemberName("HardIncorrectVisibility");
                    type.AddMemberName("VeryHardCorrectHeight");
                    type.AddMemberName("VeryHardIncorrectHeight");
                    type.AddMemberName("VeryHardCorrectVisibility");
                    type.AddMemberName("VeryHardIncorrectVisibility");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 73 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 74 : // AFOQTTBASPrep.Views.Result.Controls.DifficultyProgressBarSingle
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_74_DifficultyProgressBarSingle);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_74_DifficultyProgressBarSingle);
                    type.AddMemberName("TotalQuestions");
                    type.AddMemberName("CorrectQuestions");
                    type.AddMemberName("IncorrectQuestions");
                    type.AddMemberName("DifficultyTitle");
                    type.AddMemberName("CorrectHeight");
                    type.AddMemberName("IncorrectHeight");
                    type.AddMemberName("CorrectVisibility");
                    type.AddMemberName("IncorrectVisibility");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 75 : // AFOQTTBASPrep.Views.Result.Controls.LinearProgressBar
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_75_LinearProgressBar);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_75_LinearProgressBar);
                    type.AddMemberName("Value");
                    type.AddMemberName("TrackColor");
                    type.AddMemberName("ProgressColor");
                    type.AddMemberName("CornerRadius");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 76 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 77 : // Microsoft.UI.Xaml.CornerRadius
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_77_CornerRadius);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 78 : // AFOQTTBASPrep.Views.SplitDividerGrip
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_78_SplitDividerGrip);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_78_SplitDividerGrip);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 79 : // AFOQTTBASPrep.Views.TestCompletionAnimationView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_79_TestCompletionAnimationView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_79_TestCompletionAnimationView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 80 : // Microsoft.UI.Xaml.Thickness
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_80_Thickness);
                    type.AddMemberName("Left");
                    type.AddMemberName("Top");
                    type.AddMemberName("Right");
                    type.AddMemberName("Bottom");
                    xamlType = type;
                }
                break;
            case 81 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 82 : // DynamicWrapPanel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                    type.Activator = new Activator(Activate_82_DynamicWrapPanel);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_82_DynamicWrapPanel);
                    type.AddMemberName("Orientation");
                    type.AddMemberName("MaximumRowsOrColumns");
                    type.AddMemberName("RowSpacing");
                    type.AddMemberName("ItemWidth");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 83 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 84 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 85 : // AFOQTTBASPrep.Views.Feedback.ReportSheetDialog
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_85_ReportSheetDialog);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 86 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 87 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 88 : // AFOQTTBASPrep.Views.Flashcards.FlashcardAddEditView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_88_FlashcardAddEditView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_88_FlashcardAddEditView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 89 : // AFOQTTBASPrep.ViewModels.FlashcardViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_89_FlashcardViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 90 : // AFOQTTBASPrep.Views.Flashcards.FlashcardListView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_90_FlashcardListView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_90_FlashcardListView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 91 : // AFOQTTBASPrep.Views.Flashcards.FlashcardSelectionCellView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_91_FlashcardSelectionCellView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_91_FlashcardSelectionCellView);
                    type.AddMemberName("FlashcardCellOption");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 92 : // AFOQTTBASPrep.ViewModels.FlashcardCellOption
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_92_FlashcardCellOption);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 93 : // Microsoft.UI.Xaml.Media.RadialGradientBrush
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Media.XamlCompositionBrushBase"));
                    type.Activator = new Activator(Activate_93_RadialGradientBrush);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_93_RadialGradientBrush);
                    type.SetContentPropertyName("Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops");
                    type.AddMemberName("GradientStops");
                    type.AddMemberName("Center");
                    type.AddMemberName("GradientOrigin");
                    type.AddMemberName("InterpolationSpace");
                    type.AddMemberName("MappingMode");
                    type.AddMemberName("RadiusX");
                    type.AddMemberName("RadiusY");
                    type.AddMemberName("SpreadMethod");
                    xamlType = type;
                }
                break;
            case 94 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 95 : // Windows.Foundation.Collections.IObservableVector`1<T>
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, null);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_95_IObservableVector);
                    type.SetIsReturnTypeStub();
                    type.CollectionAdd = new AddToCollection(VectorAdd_95_IObservableVector);
                    xamlType = type;
                }
                break;
            case 96 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 97 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 98 : // Microsoft.UI.Composition.CompositionColorSpace
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_98_CompositionColorSpace);
                    type.AddEnumValue("Auto", Microsoft.UI.Composition.CompositionColorSpace.Auto);
                    type.AddEnumValue("Hsl", Microsoft.UI.Composition.CompositionColorSpace.Hsl);
                    type.AddEnumValue("Rgb", Microsoft.UI.Composition.CompositionColorSpace.Rgb);
                    type.AddEnumValue("HslLinear", Microsoft.UI.Composition.CompositionColorSpace.HslLinear);
                    type.AddEnumValue("RgbLinear", Microsoft.UI.Composition.CompositionColorSpace.RgbLinear);
                    xamlType = type;
                }
                break;
            case 99 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 100 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 101 : // AFOQTTBASPrep.Views.Flashcards.FlashcardView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_101_FlashcardView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_101_FlashcardView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 102 : // AFOQTTBASPrep.Views.Onboarding.OnboardingAccountPromptView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_102_OnboardingAccountPromptView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_102_OnboardingAccountPromptView);
                    type.AddMemberName("IsAuthenticationGateMode");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 103 : // AFOQTTBASPrep.Views.Onboarding.OnboardingFeatureTourView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_103_OnboardingFeatureTourView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_103_OnboardingFeatureTourView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 104 : // AFOQTTBASPrep.Views.Onboarding.OnboardingMenuTooltipView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_104_OnboardingMenuTooltipView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_104_OnboardingMenuTooltipView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 105 : // Microsoft.UI.Xaml.Controls.WebView2
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    type.Activator = new Activator(Activate_105_WebView2);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_105_WebView2);
                    type.AddMemberName("CanGoBack");
                    type.AddMemberName("CanGoForward");
                    type.AddMemberName("CoreWebView2");
                    type.AddMemberName("DefaultBackgroundColor");
                    type.AddMemberName("Source");
                    xamlType = type;
                }
                break;
            case 106 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 107 : // Microsoft.Web.WebView2.Core.CoreWebView2
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_107_CoreWebView2);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 108 : // Windows.UI.Color
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_108_Color);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 109 : // System.Uri
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_109_Uri);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 110 : // AFOQTTBASPrep.Views.Onboarding.OnboardingUserAgreementView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_110_OnboardingUserAgreementView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_110_OnboardingUserAgreementView);
                    type.AddMemberName("IsReadOnly");
                    type.AddMemberName("InitialTab");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 111 : // AFOQTTBASPrep.Views.Onboarding.OnboardingWelcomeView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_111_OnboardingWelcomeView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_111_OnboardingWelcomeView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 112 : // AFOQTTBASPrep.Views.Review.LessonReviewExplanationView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_112_LessonReviewExplanationView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_112_LessonReviewExplanationView);
                    type.AddMemberName("currentTestQuestion");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 113 : // AFOQTTBASPrep.Views.Review.CompletedQuestionResult
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_113_CompletedQuestionResult);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 114 : // AFOQTTBASPrep.Views.Review.LessonReviewFinishedView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_114_LessonReviewFinishedView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_114_LessonReviewFinishedView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 115 : // AFOQTTBASPrep.Views.Review.LessonReviewView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_115_LessonReviewView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_115_LessonReviewView);
                    type.AddMemberName("ViewModel");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 116 : // AFOQTTBASPrep.ViewModels.LessonReviewViewModel
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_116_LessonReviewViewModel);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 117 : // AFOQTTBASPrep.Views.SyllabusCellView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_117_SyllabusCellView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_117_SyllabusCellView);
                    type.AddMemberName("SyllabusCellTrack");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 118 : // AFOQTTBASPrep.ViewModels.SyllabusTrack
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_118_SyllabusTrack);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 119 : // AFOQTTBASPrep.Views.SecondaryTestSelectionCellView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_119_SecondaryTestSelectionCellView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_119_SecondaryTestSelectionCellView);
                    type.AddMemberName("Option");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 120 : // AFOQTTBASPrep.ViewModels.SecondaryTestSelectionCellOption
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_120_SecondaryTestSelectionCellOption);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 121 : // AFOQTTBASPrep.Views.SecondaryTestSelectionView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_121_SecondaryTestSelectionView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_121_SecondaryTestSelectionView);
                    type.AddMemberName("Options");
                    type.AddMemberName("HeaderTitle");
                    type.AddMemberName("IsTBASSection");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 122 : // System.Collections.Generic.IReadOnlyList`1<T>
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, null);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_122_IReadOnlyList);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 123 : // AFOQTTBASPrep.Views.Tests.BCHelpSection
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_123_BCHelpSection);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_123_BCHelpSection);
                    type.AddMemberName("Title");
                    type.AddMemberName("SectionContent");
                    type.AddMemberName("ImageFolder");
                    type.AddMemberName("ImageSource");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 124 : // AFOQTTBASPrep.Views.Tests.BCHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_124_BCHelpView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_124_BCHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 125 : // AFOQTTBASPrep.Views.Tests.BCMenuView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_125_BCMenuView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_125_BCMenuView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 126 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 127 : // AFOQTTBASPrep.Views.Tests.BCReportView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_127_BCReportView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_127_BCReportView);
                    type.AddMemberName("ReportTitle");
                    type.AddMemberName("PromptText");
                    type.AddMemberName("ReportSimulatorType");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 128 : // AFOQTTBASPrep.Services.FeedbackManager+SimulatorType
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_128_SimulatorType);
                    type.AddEnumValue("UAV", AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.UAV);
                    type.AddEnumValue("MTS", AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.MTS);
                    type.AddEnumValue("RCS", AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.RCS);
                    type.AddEnumValue("BlockCounting", AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.BlockCounting);
                    type.AddEnumValue("TableReading", AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.TableReading);
                    type.AddEnumValue("InstrumentComprehension", AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.InstrumentComprehension);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 129 : // AFOQTTBASPrep.Views.Tests.BCResultView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_129_BCResultView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_129_BCResultView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 130 : // AFOQTTBASPrep.Views.Tests.BlockCountingTestView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_130_BlockCountingTestView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_130_BlockCountingTestView);
                    type.AddMemberName("PromptText");
                    type.AddMemberName("QuestionProgressText");
                    type.AddMemberName("TimerText");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 131 : // AFOQTTBASPrep.Views.Tests.ICHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_131_ICHelpView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_131_ICHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 132 : // AFOQTTBASPrep.Views.Tests.ICMenuView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_132_ICMenuView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_132_ICMenuView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 133 : // AFOQTTBASPrep.Views.Tests.ICResultView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_133_ICResultView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_133_ICResultView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 134 : // AFOQTTBASPrep.Views.Tests.InstrumentComprehensionTestView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_134_InstrumentComprehensionTestView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_134_InstrumentComprehensionTestView);
                    type.AddMemberName("QuestionProgressText");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 135 : // AFOQTTBASPrep.Views.Tests.TableReadingTestView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_135_TableReadingTestView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_135_TableReadingTestView);
                    type.AddMemberName("PromptText");
                    type.AddMemberName("QuestionTextLine1");
                    type.AddMemberName("QuestionTextLine2");
                    type.AddMemberName("QuestionProgressText");
                    type.AddMemberName("TimerText");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 136 : // AFOQTTBASPrep.Views.Tests.TRHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_136_TRHelpView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_136_TRHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 137 : // AFOQTTBASPrep.Views.Tests.TRMenuView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_137_TRMenuView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_137_TRMenuView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 138 : // AFOQTTBASPrep.Views.Tests.TRResultView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_138_TRResultView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_138_TRResultView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 139 : // AFOQTTBASPrep.Views.Tests.StandardTestView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_139_StandardTestView);
                    type.AddMemberName("TestTitle");
                    type.AddMemberName("QuestionText");
                    type.AddMemberName("ProgressText");
                    type.AddMemberName("RemainingTimeText");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 140 : // AFOQTTBASPrep.Views.Tests.MTSGameView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_140_MTSGameView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 141 : // AFOQTTBASPrep.Views.Tests.MTSHelpSection
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_141_MTSHelpSection);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_141_MTSHelpSection);
                    type.AddMemberName("Title");
                    type.AddMemberName("SectionContent");
                    type.AddMemberName("ImageName");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 142 : // AFOQTTBASPrep.Views.Tests.MTSHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_142_MTSHelpView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_142_MTSHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 143 : // AFOQTTBASPrep.Views.Tests.MTSMenuView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_143_MTSMenuView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 144 : // AFOQTTBASPrep.Views.Tests.MTSReportView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_144_MTSReportView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_144_MTSReportView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 145 : // AFOQTTBASPrep.Views.Tests.MTSResultHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_145_MTSResultHelpView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_145_MTSResultHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 146 : // AFOQTTBASPrep.Views.Tests.MTSResultView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_146_MTSResultView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 147 : // AFOQTTBASPrep.Views.Tests.MTSSimulatorView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_147_MTSSimulatorView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 148 : // AFOQTTBASPrep.Views.Tests.RCSBreakView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_148_RCSBreakView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 149 : // AFOQTTBASPrep.Views.Tests.RCSGameView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_149_RCSGameView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 150 : // AFOQTTBASPrep.Views.Tests.RCSHelpSection
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_150_RCSHelpSection);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_150_RCSHelpSection);
                    type.AddMemberName("Title");
                    type.AddMemberName("SectionContent");
                    type.AddMemberName("ImageSource");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 151 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 152 : // AFOQTTBASPrep.Views.Tests.RCSHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_152_RCSHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 153 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 154 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 155 : // AFOQTTBASPrep.Views.Tests.RCSMappingView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_155_RCSMappingView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 156 : // AFOQTTBASPrep.Views.Tests.RCSMenuView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_156_RCSMenuView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 157 : // AFOQTTBASPrep.Views.Tests.RCSReportView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_157_RCSReportView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 158 : // AFOQTTBASPrep.Views.Tests.RCSFullResultView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_158_RCSFullResultView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 159 : // AFOQTTBASPrep.Views.Tests.RCSResultHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_159_RCSResultHelpView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_159_RCSResultHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 160 : // AFOQTTBASPrep.Views.Tests.RCSResultView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_160_RCSResultView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 161 : // AFOQTTBASPrep.Views.Tests.RCSSimulatorView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_161_RCSSimulatorView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 162 : // AFOQTTBASPrep.Views.Tests.Controls.MonoGameHost
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    type.Activator = new Activator(Activate_162_MonoGameHost);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_162_MonoGameHost);
                    type.AddMemberName("OnBackPressed");
                    type.AddMemberName("OnTestComplete");
                    type.AddMemberName("OnUpdateTargetInstruction");
                    type.AddMemberName("CurrentTargetInstruction");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 163 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 164 : // System.Action
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_164_Action);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 165 : // System.MulticastDelegate
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Delegate"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_165_MulticastDelegate);
                    xamlType = type;
                }
                break;
            case 166 : // System.Delegate
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_166_Delegate);
                    xamlType = type;
                }
                break;
            case 167 : // System.Action`1<T>
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_167_Action);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 168 : // System.Action`1<T>
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_168_Action);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 169 : // AFOQTTBASPrep.Views.Tests.UAVGameView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_169_UAVGameView);
                    type.AddMemberName("TargetInstructionText");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 170 : // AFOQTTBASPrep.Views.Tests.UAVHelpSection
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_170_UAVHelpSection);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_170_UAVHelpSection);
                    type.AddMemberName("Title");
                    type.AddMemberName("SectionContent");
                    type.AddMemberName("ImageSource");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 171 : // AFOQTTBASPrep.Views.Tests.UAVHelpView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_171_UAVHelpView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 172 : // AFOQTTBASPrep.Views.Tests.UAVMenuScene
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_172_UAVMenuScene);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 173 : // AFOQTTBASPrep.Views.Tests.UAVReportErrorsSuggestionsView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_173_UAVReportErrorsSuggestionsView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 174 : // AFOQTTBASPrep.Views.Tests.UAVResultView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_174_UAVResultView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 175 : // AFOQTTBASPrep.Views.Tests.UAVSimulatorView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_175_UAVSimulatorView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 176 : // AFOQTTBASPrep.Views.Tests.Prompt.TestInstructionView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_176_TestInstructionView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_176_TestInstructionView);
                    type.AddMemberName("Title");
                    type.AddMemberName("InstructionsText");
                    type.AddMemberName("IconPath");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 177 : // AFOQTTBASPrep.Views.Tests.Synopsis.SynopsisCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_177_SynopsisCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_177_SynopsisCard);
                    type.AddMemberName("TestData");
                    type.AddMemberName("TestTitle");
                    type.AddMemberName("OverallGradeText");
                    type.AddMemberName("QuestionsAnsweredText");
                    type.AddMemberName("TimeUsedText");
                    type.AddMemberName("AverageTimeText");
                    type.AddMemberName("TotalExpectedQuestions");
                    type.AddMemberName("EasyCorrect");
                    type.AddMemberName("EasyIncorrect");
                    type.AddMemberName("ModerateCorrect");
                    type.AddMemberName("ModerateIncorrect");
                    type.AddMemberName("HardCorrect");
                    type.AddMemberName("HardIncorrect");
                    type.AddMemberName("VeryHardCorrect");
                    type.AddMemberName("VeryHardIncorrect");
                    type.AddMemberName("MultiDifficultyVisibility");
                    type.AddMemberName("SingleDifficultyVisibility");
                    type.AddMemberName("SingleTotalQuestions");
                    type.AddMemberName("SingleCorrect");
                    type.AddMemberName("SingleIncorrect");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 178 : // AFOQTTBASPrep.CompletedTestData
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_178_CompletedTestData);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 179 : // AFOQTTBASPrep.Views.Tests.Synopsis.TestReviewQuestionCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_179_TestReviewQuestionCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_179_TestReviewQuestionCard);
                    type.AddMemberName("QuestionResult");
                    type.AddMemberName("HasExplanation");
                    type.AddMemberName("ExplanationVisibility");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 180 : // AFOQTTBASPrep.Views.Tests.Synopsis.TestReviewView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_180_TestReviewView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_180_TestReviewView);
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 181 : // AFOQTTBASPrep.Views.TestSelectionCellView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_181_TestSelectionCellView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_181_TestSelectionCellView);
                    type.AddMemberName("TestCellOption");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 182 : // AFOQTTBASPrep.ViewModels.TestCellOption
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_182_TestCellOption);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 183 : // AFOQTTBASPrep.Views.TestSelectionView
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_183_TestSelectionView);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_183_TestSelectionView);
                    type.AddMemberName("TestCellOptions");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 184 : // System.Collections.Generic.IReadOnlyList`1<T>
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, null);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_184_IReadOnlyList);
                    type.SetIsReturnTypeStub();
                    xamlType = type;
                }
                break;
            case 185 : // AFOQTTBASPrep.Views.Tests.Result.CompletedTestCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_185_CompletedTestCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_185_CompletedTestCard);
                    type.AddMemberName("TestData");
                    type.AddMemberName("TestTitle");
                    type.AddMemberName("DateTakenText");
                    type.AddMemberName("OverallGradeText");
                    type.AddMemberName("QuestionsAnsweredText");
                    type.AddMemberName("QuestionsUnansweredText");
                    type.AddMemberName("TotalExpectedQuestions");
                    type.AddMemberName("EasyCorrect");
                    type.AddMemberName("EasyIncorrect");
                    type.AddMemberName("ModerateCorrect");
                    type.AddMemberName("ModerateIncorrect");
                    type.AddMemberName("HardCorrect");
                    type.AddMemberName("HardIncorrect");
                    type.AddMemberName("VeryHardCorrect");
                    type.AddMemberName("VeryHardIncorrect");
                    type.AddMemberName("MultiDifficultyVisibility");
                    type.AddMemberName("SingleDifficultyVisibility");
                    type.AddMemberName("TotalPossibleQuestions");
                    type.AddMemberName("TotalCorrectQuestions");
                    type.AddMemberName("TotalIncorrectQuestions");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 186 : // AFOQTTBASPrep.Views.Tests.Result.MTSSimulatorCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_186_MTSSimulatorCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_186_MTSSimulatorCard);
                    type.AddMemberName("MTSTestData");
                    type.AddMemberName("DateTakenText");
                    type.AddMemberName("TimeLimitText");
                    type.AddMemberName("PassingScoreText");
                    type.AddMemberName("MemorizationText");
                    type.AddMemberName("CalculationText");
                    type.AddMemberName("GaugeText");
                    type.AddMemberName("RadioText");
                    type.AddMemberName("MemorizationBrush");
                    type.AddMemberName("CalculationBrush");
                    type.AddMemberName("GaugeBrush");
                    type.AddMemberName("RadioBrush");
                    type.AddMemberName("MemorizationVisibility");
                    type.AddMemberName("CalculationVisibility");
                    type.AddMemberName("GaugeVisibility");
                    type.AddMemberName("RadioVisibility");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 187 : // AFOQTTBASPrep.Views.Tests.Result.MTSTestData
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_187_MTSTestData);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 188 :
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            case 189 : // AFOQTTBASPrep.Views.Tests.Result.Controls.NoDataCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_189_NoDataCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_189_NoDataCard);
                    type.AddMemberName("Message");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 190 : // AFOQTTBASPrep.Views.Tests.Result.RCSSimulatorCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_190_RCSSimulatorCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_190_RCSSimulatorCard);
                    type.AddMemberName("RCSTestData");
                    type.AddMemberName("TestTitleText");
                    type.AddMemberName("DateTakenText");
                    type.AddMemberName("TrainingModeText");
                    type.AddMemberName("TrainingModeVisibility");
                    type.AddMemberName("TimeOnTargetText");
                    type.AddMemberName("TimeUsedText");
                    type.AddMemberName("LockedOnBrush");
                    type.AddMemberName("ElapsedTimeBrush");
                    type.AddMemberName("MainPerformanceRowVisibility");
                    type.AddMemberName("FullModeSectionScoresVisibility");
                    type.AddMemberName("FullModeHttScoreText");
                    type.AddMemberName("FullModeHttScoreBrush");
                    type.AddMemberName("FullModeAttScoreText");
                    type.AddMemberName("FullModeAttScoreBrush");
                    type.AddMemberName("FullModeComboScoreText");
                    type.AddMemberName("FullModeComboScoreBrush");
                    type.AddMemberName("FullModeHttChevronText");
                    type.AddMemberName("FullModeAttChevronText");
                    type.AddMemberName("FullModeComboChevronText");
                    type.AddMemberName("FullModeExpandedDetailsVisibility");
                    type.AddMemberName("FullModeExpandedDetailsTitleText");
                    type.AddMemberName("FullModeExpandedLockedOnText");
                    type.AddMemberName("FullModeExpandedLockedOnBrush");
                    type.AddMemberName("FullModeExpandedElapsedTimeText");
                    type.AddMemberName("FullModeExpandedTargetBiasVisibility");
                    type.AddMemberName("FullModeExpandedTargetBiasBrush");
                    type.AddMemberName("FullModeExpandedRudderPercentageText");
                    type.AddMemberName("FullModeExpandedMainPercentageText");
                    type.AddMemberName("TargetBiasSectionVisibility");
                    type.AddMemberName("TargetBiasRudderText");
                    type.AddMemberName("TargetBiasMainText");
                    type.AddMemberName("TargetBiasBrush");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 191 : // AFOQTTBASPrep.Views.Tests.Result.RCSGameData
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_191_RCSGameData);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 192 : // AFOQTTBASPrep.Views.Tests.Result.SpecialTestCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_192_SpecialTestCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_192_SpecialTestCard);
                    type.AddMemberName("TestData");
                    type.AddMemberName("TestTitle");
                    type.AddMemberName("DateTakenText");
                    type.AddMemberName("QuestionsCorrect");
                    type.AddMemberName("QuestionsAnswered");
                    type.AddMemberName("ReactionTimeValue");
                    type.AddMemberName("RatioBorderBrush");
                    type.AddMemberName("ReactionTimeBorderBrush");
                    type.AddMemberName("TwoStatBoxVisibility");
                    type.AddMemberName("OneStatBoxVisibility");
                    type.AddMemberName("CardMaxWidth");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 193 : // AFOQTTBASPrep.Views.Tests.Result.TestCardWrapper
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_193_TestCardWrapper);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_193_TestCardWrapper);
                    type.AddMemberName("TestData");
                    type.AddMemberName("StandardCardVisibility");
                    type.AddMemberName("SpecialCardVisibility");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 194 : // AFOQTTBASPrep.Views.Tests.Result.UAVSimulatorCard
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    type.Activator = new Activator(Activate_194_UAVSimulatorCard);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_194_UAVSimulatorCard);
                    type.AddMemberName("UAVTestData");
                    type.AddMemberName("TestTitle");
                    type.AddMemberName("DateTakenText");
                    type.AddMemberName("CorrectTargetsText");
                    type.AddMemberName("TotalTargetsText");
                    type.AddMemberName("FormattedAverageTime");
                    type.AddMemberName("CorrectRatioBorderBrush");
                    type.AddMemberName("ReactionTimeBorderBrush");
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 195 : // AFOQTTBASPrep.Views.Tests.Result.UAVTestData
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_195_UAVTestData);
                    type.SetIsReturnTypeStub();
                    type.SetIsLocalType();
                    xamlType = type;
                }
                break;
            case 196 : // Microsoft.UI.Xaml.Controls.TreeViewNode
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    type.Activator = new Activator(Activate_196_TreeViewNode);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_196_TreeViewNode);
                    type.AddMemberName("Children");
                    type.AddMemberName("Content");
                    type.AddMemberName("Depth");
                    type.AddMemberName("HasChildren");
                    type.AddMemberName("HasUnrealizedChildren");
                    type.AddMemberName("IsExpanded");
                    type.AddMemberName("Parent");
                    type.SetIsBindable();
                    xamlType = type;
                }
                break;
            case 197 : // System.Collections.Generic.IList`1<T>
                {
                    XamlUserType type = new XamlUserType(this, typeName, userType, null);
                    type.StaticInitializer = new StaticInitializer(StaticInitializer_197_IList);
                    type.SetIsReturnTypeStub();
                    type.CollectionAdd = new AddToCollection(VectorAdd_197_IList);
                    xamlType = type;
                }
                break;
            }
            return xamlType;
        }
    }
}
