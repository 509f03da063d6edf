#pragma warning disable 1591

namespace AFOQTTBASPrep.AFOQTTBASPrep_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.XamlUserType userType;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type type = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                userType.Activator = Activate_0_XamlControlsResources;
                userType.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                userType.DictionaryAdd = MapAdd_0_XamlControlsResources;
                userType.AddMemberName("UseCompactResources");
                xamlType = userType;
                break;

            case 1:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 2:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 3:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 4:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.Activator = Activate_4_ScaleByBaselineConverter;
                userType.StaticInitializer = StaticInitializer_4_ScaleByBaselineConverter;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 5:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.Activator = Activate_5_BoolToVisibilityConverter;
                userType.StaticInitializer = StaticInitializer_5_BoolToVisibilityConverter;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 6:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.Activator = Activate_6_InvertedBoolToVisibilityConverter;
                userType.StaticInitializer = StaticInitializer_6_InvertedBoolToVisibilityConverter;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 7:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.Activator = Activate_7_CellHexToAppBrushConverter;
                userType.StaticInitializer = StaticInitializer_7_CellHexToAppBrushConverter;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 8:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 9:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 10:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_10_FractionControl;
                userType.StaticInitializer = StaticInitializer_10_FractionControl;
                userType.AddMemberName("Numerator");
                userType.AddMemberName("Denominator");
                userType.AddMemberName("BaseFontSize");
                userType.AddMemberName("TextScaleFactor");
                userType.AddMemberName("FractionIdentifier");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 11:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 12:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 13:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 14:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_14_MathExpressionControl;
                userType.StaticInitializer = StaticInitializer_14_MathExpressionControl;
                userType.AddMemberName("MathExpression");
                userType.AddMemberName("BaseFontSize");
                userType.AddMemberName("TextScaleFactor");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 15:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_15_MathExpression;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 16:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_16_MatrixControl;
                userType.StaticInitializer = StaticInitializer_16_MatrixControl;
                userType.AddMemberName("Elements");
                userType.AddMemberName("BaseFontSize");
                userType.AddMemberName("TextScaleFactor");
                userType.AddMemberName("Dimensions");
                userType.AddMemberName("AccessibleDescription");
                userType.AddMemberName("RequiredFitScale");
                userType.AddMemberName("RenderedFontSize");
                userType.AddMemberName("ContentScale");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 17:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Array"));
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 18:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_18_Array;
                userType.AddMemberName("IsFixedSize");
                userType.AddMemberName("IsReadOnly");
                userType.AddMemberName("IsSynchronized");
                userType.AddMemberName("Length");
                userType.AddMemberName("LongLength");
                userType.AddMemberName("Rank");
                userType.AddMemberName("SyncRoot");
                xamlType = userType;
                break;

            case 19:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Array"));
                break;

            case 20:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 21:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 22:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_22_GlobalModalHost;
                userType.StaticInitializer = StaticInitializer_22_GlobalModalHost;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 23:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_23_HelpSupportView;
                userType.StaticInitializer = StaticInitializer_23_HelpSupportView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 24:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_24_AccountView;
                userType.StaticInitializer = StaticInitializer_24_AccountView;
                userType.AddMemberName("UseOnboardingAuthLayout");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 25:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_25_SyllabusView;
                userType.StaticInitializer = StaticInitializer_25_SyllabusView;
                userType.AddMemberName("ViewModel");
                userType.AddMemberName("SyllabusViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 26:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_26_MainViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 27:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_27_ObservableObject;
                xamlType = userType;
                break;

            case 28:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_28_SyllabusViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 29:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_29_LessonSelectionView;
                userType.StaticInitializer = StaticInitializer_29_LessonSelectionView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 30:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_30_LessonSelectionViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 31:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_31_LessonView;
                userType.StaticInitializer = StaticInitializer_31_LessonView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 32:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_32_LessonViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 33:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_33_FlashcardSelection;
                userType.StaticInitializer = StaticInitializer_33_FlashcardSelection;
                userType.AddMemberName("FlashcardCellOptions");
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 34:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, null);
                userType.StaticInitializer = StaticInitializer_34_IReadOnlyList;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 35:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_35_FlashcardSelectionViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 36:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_36_TestsView;
                userType.StaticInitializer = StaticInitializer_36_TestsView;
                userType.AddMemberName("IsFullTbasEntryInFlight");
                userType.AddMemberName("IsFullAfoqtEntryInFlight");
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 37:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_37_TestsViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 38:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_38_UserProgressView;
                userType.StaticInitializer = StaticInitializer_38_UserProgressView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 39:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_39_UserProgressViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 40:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                userType.Activator = Activate_40_MainWindow;
                userType.StaticInitializer = StaticInitializer_40_MainWindow;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 41:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 42:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                userType.Activator = Activate_42_InfoBar;
                userType.StaticInitializer = StaticInitializer_42_InfoBar;
                userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                userType.AddMemberName("Content");
                userType.AddMemberName("IsOpen");
                userType.AddMemberName("IsClosable");
                userType.AddMemberName("Severity");
                userType.AddMemberName("ActionButton");
                userType.AddMemberName("CloseButtonCommand");
                userType.AddMemberName("CloseButtonCommandParameter");
                userType.AddMemberName("CloseButtonStyle");
                userType.AddMemberName("ContentTemplate");
                userType.AddMemberName("IconSource");
                userType.AddMemberName("IsIconVisible");
                userType.AddMemberName("Message");
                userType.AddMemberName("TemplateSettings");
                userType.AddMemberName("Title");
                xamlType = userType;
                break;

            case 43:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 44:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_44_InfoBarSeverity;
                userType.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                userType.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                userType.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                userType.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                xamlType = userType;
                break;

            case 45:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                userType.StaticInitializer = StaticInitializer_45_Enum;
                xamlType = userType;
                break;

            case 46:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_46_ValueType;
                xamlType = userType;
                break;

            case 47:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 48:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, null);
                userType.StaticInitializer = StaticInitializer_48_ICommand;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 49:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 50:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 51:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 52:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.StaticInitializer = StaticInitializer_52_InfoBarTemplateSettings;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 53:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 54:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                userType.Activator = Activate_54_ProgressRing;
                userType.StaticInitializer = StaticInitializer_54_ProgressRing;
                userType.AddMemberName("IsActive");
                userType.AddMemberName("IsIndeterminate");
                userType.AddMemberName("Maximum");
                userType.AddMemberName("Minimum");
                userType.AddMemberName("TemplateSettings");
                userType.AddMemberName("Value");
                xamlType = userType;
                break;

            case 55:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.StaticInitializer = StaticInitializer_55_ProgressRingTemplateSettings;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 56:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_56_AccountSettingsView;
                userType.StaticInitializer = StaticInitializer_56_AccountSettingsView;
                userType.AddMemberName("CurrentGuestAuthMode");
                userType.AddMemberName("UseOnboardingAuthLayout");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 57:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_57_GuestAuthMode;
                userType.AddEnumValue("SignIn", global::AFOQTTBASPrep.Views.Account.AccountSettingsView.GuestAuthMode.SignIn);
                userType.AddEnumValue("SignUp", global::AFOQTTBASPrep.Views.Account.AccountSettingsView.GuestAuthMode.SignUp);
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 58:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_58_UpgradeMessageView;
                userType.StaticInitializer = StaticInitializer_58_UpgradeMessageView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 59:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_59_AnswerCellControl;
                userType.StaticInitializer = StaticInitializer_59_AnswerCellControl;
                userType.AddMemberName("AnswerText");
                userType.AddMemberName("AnswerData");
                userType.AddMemberName("State");
                userType.AddMemberName("AnswerId");
                userType.AddMemberName("IsCorrect");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 60:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_60_ReviewQuestionAnswer;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 61:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_61_AnswerUIVisualState;
                userType.AddEnumValue("Normal", global::AFOQTTBASPrep.Views.AnswerUIVisualState.Normal);
                userType.AddEnumValue("Selected", global::AFOQTTBASPrep.Views.AnswerUIVisualState.Selected);
                userType.AddEnumValue("Correct", global::AFOQTTBASPrep.Views.AnswerUIVisualState.Correct);
                userType.AddEnumValue("Incorrect", global::AFOQTTBASPrep.Views.AnswerUIVisualState.Incorrect);
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 62:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                userType.Activator = Activate_62_ProgressBar;
                userType.StaticInitializer = StaticInitializer_62_ProgressBar;
                userType.AddMemberName("IsIndeterminate");
                userType.AddMemberName("ShowError");
                userType.AddMemberName("ShowPaused");
                userType.AddMemberName("TemplateSettings");
                xamlType = userType;
                break;

            case 63:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 64:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.StaticInitializer = StaticInitializer_64_ProgressBarTemplateSettings;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 65:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_65_AppUpdateNotificationView;
                userType.StaticInitializer = StaticInitializer_65_AppUpdateNotificationView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 66:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_66_CloudView;
                userType.StaticInitializer = StaticInitializer_66_CloudView;
                userType.AddMemberName("CloudType");
                userType.AddMemberName("CloudSize");
                userType.AddMemberName("CloudLayer");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 67:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_67_CloudVisualType;
                userType.AddEnumValue("Cumulus", global::AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Cumulus);
                userType.AddEnumValue("Story", global::AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Story);
                userType.AddEnumValue("Cirrus", global::AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Cirrus);
                userType.AddEnumValue("Thunder", global::AFOQTTBASPrep.Views.Controls.CloudView.CloudVisualType.Thunder);
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 68:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_68_DownloadErrorView;
                userType.StaticInitializer = StaticInitializer_68_DownloadErrorView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 69:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_69_DownloadSuccessView;
                userType.StaticInitializer = StaticInitializer_69_DownloadSuccessView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 70:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_70_DownloadProgressView;
                userType.StaticInitializer = StaticInitializer_70_DownloadProgressView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 71:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_71_ContentUpdatePromptView;
                userType.AddMemberName("DidInstallContentSuccessfully");
                userType.AddMemberName("WasSkipped");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 72:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_72_DifficultyProgressBarMulti;
                userType.StaticInitializer = StaticInitializer_72_DifficultyProgressBarMulti;
                userType.AddMemberName("TotalExpectedQuestions");
                userType.AddMemberName("EasyCorrect");
                userType.AddMemberName("EasyIncorrect");
                userType.AddMemberName("ModerateCorrect");
                userType.AddMemberName("ModerateIncorrect");
                userType.AddMemberName("HardCorrect");
                userType.AddMemberName("HardIncorrect");
                userType.AddMemberName("VeryHardCorrect");
                userType.AddMemberName("VeryHardIncorrect");
                userType.AddMemberName("EasyCorrectHeight");
                userType.AddMemberName("EasyIncorrectHeight");
                userType.AddMemberName("EasyCorrectVisibility");
                userType.AddMemberName("EasyIncorrectVisibility");
                userType.AddMemberName("ModerateCorrectHeight");
                userType.AddMemberName("ModerateIncorrectHeight");
                userType.AddMemberName("ModerateCorrectVisibility");
                userType.AddMemberName("ModerateIncorrectVisibility");
                userType.AddMemberName("HardCorrectHeight");
                userType.AddMemberName("HardIncorrectHeight");
                userType.AddMemberName("HardCorrectVisibility");
                userType.AddMemberName("HardIncorrectVisibility");
                userType.AddMemberName("VeryHardCorrectHeight");
                userType.AddMemberName("VeryHardIncorrectHeight");
                userType.AddMemberName("VeryHardCorrectVisibility");
                userType.AddMemberName("VeryHardIncorrectVisibility");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 73:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 74:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_74_DifficultyProgressBarSingle;
                userType.StaticInitializer = StaticInitializer_74_DifficultyProgressBarSingle;
                userType.AddMemberName("TotalQuestions");
                userType.AddMemberName("CorrectQuestions");
                userType.AddMemberName("IncorrectQuestions");
                userType.AddMemberName("DifficultyTitle");
                userType.AddMemberName("CorrectHeight");
                userType.AddMemberName("IncorrectHeight");
                userType.AddMemberName("CorrectVisibility");
                userType.AddMemberName("IncorrectVisibility");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 75:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_75_LinearProgressBar;
                userType.StaticInitializer = StaticInitializer_75_LinearProgressBar;
                userType.AddMemberName("Value");
                userType.AddMemberName("TrackColor");
                userType.AddMemberName("ProgressColor");
                userType.AddMemberName("CornerRadius");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 76:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 77:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                userType.StaticInitializer = StaticInitializer_77_CornerRadius;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 78:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_78_SplitDividerGrip;
                userType.StaticInitializer = StaticInitializer_78_SplitDividerGrip;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 79:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_79_TestCompletionAnimationView;
                userType.StaticInitializer = StaticInitializer_79_TestCompletionAnimationView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 80:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                userType.StaticInitializer = StaticInitializer_80_Thickness;
                userType.AddMemberName("Left");
                userType.AddMemberName("Top");
                userType.AddMemberName("Right");
                userType.AddMemberName("Bottom");
                xamlType = userType;
                break;

            case 81:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 82:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                userType.Activator = Activate_82_DynamicWrapPanel;
                userType.StaticInitializer = StaticInitializer_82_DynamicWrapPanel;
                userType.AddMemberName("Orientation");
                userType.AddMemberName("MaximumRowsOrColumns");
                userType.AddMemberName("RowSpacing");
                userType.AddMemberName("ItemWidth");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 83:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 84:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 85:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                userType.StaticInitializer = StaticInitializer_85_ReportSheetDialog;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 86:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 87:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 88:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_88_FlashcardAddEditView;
                userType.StaticInitializer = StaticInitializer_88_FlashcardAddEditView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 89:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_89_FlashcardViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 90:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_90_FlashcardListView;
                userType.StaticInitializer = StaticInitializer_90_FlashcardListView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 91:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_91_FlashcardSelectionCellView;
                userType.StaticInitializer = StaticInitializer_91_FlashcardSelectionCellView;
                userType.AddMemberName("FlashcardCellOption");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 92:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_92_FlashcardCellOption;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 93:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Media.XamlCompositionBrushBase"));
                userType.Activator = Activate_93_RadialGradientBrush;
                userType.StaticInitializer = StaticInitializer_93_RadialGradientBrush;
                userType.SetContentPropertyName("Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops");
                userType.AddMemberName("GradientStops");
                userType.AddMemberName("Center");
                userType.AddMemberName("GradientOrigin");
                userType.AddMemberName("InterpolationSpace");
                userType.AddMemberName("MappingMode");
                userType.AddMemberName("RadiusX");
                userType.AddMemberName("RadiusY");
                userType.AddMemberName("SpreadMethod");
                xamlType = userType;
                break;

            case 94:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 95:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, null);
                userType.StaticInitializer = StaticInitializer_95_IObservableVector;
                userType.CollectionAdd = VectorAdd_95_IObservableVector;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 96:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 97:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 98:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_98_CompositionColorSpace;
                userType.AddEnumValue("Auto", global::Microsoft.UI.Composition.CompositionColorSpace.Auto);
                userType.AddEnumValue("Hsl", global::Microsoft.UI.Composition.CompositionColorSpace.Hsl);
                userType.AddEnumValue("Rgb", global::Microsoft.UI.Composition.CompositionColorSpace.Rgb);
                userType.AddEnumValue("HslLinear", global::Microsoft.UI.Composition.CompositionColorSpace.HslLinear);
                userType.AddEnumValue("RgbLinear", global::Microsoft.UI.Composition.CompositionColorSpace.RgbLinear);
                xamlType = userType;
                break;

            case 99:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 100:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 101:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_101_FlashcardView;
                userType.StaticInitializer = StaticInitializer_101_FlashcardView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 102:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_102_OnboardingAccountPromptView;
                userType.StaticInitializer = StaticInitializer_102_OnboardingAccountPromptView;
                userType.AddMemberName("IsAuthenticationGateMode");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 103:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_103_OnboardingFeatureTourView;
                userType.StaticInitializer = StaticInitializer_103_OnboardingFeatureTourView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 104:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_104_OnboardingMenuTooltipView;
                userType.StaticInitializer = StaticInitializer_104_OnboardingMenuTooltipView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 105:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                userType.Activator = Activate_105_WebView2;
                userType.StaticInitializer = StaticInitializer_105_WebView2;
                userType.AddMemberName("CanGoBack");
                userType.AddMemberName("CanGoForward");
                userType.AddMemberName("CoreWebView2");
                userType.AddMemberName("DefaultBackgroundColor");
                userType.AddMemberName("Source");
                xamlType = userType;
                break;

            case 106:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 107:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_107_CoreWebView2;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 108:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                userType.StaticInitializer = StaticInitializer_108_Color;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 109:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_109_Uri;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 110:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_110_OnboardingUserAgreementView;
                userType.StaticInitializer = StaticInitializer_110_OnboardingUserAgreementView;
                userType.AddMemberName("IsReadOnly");
                userType.AddMemberName("InitialTab");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 111:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_111_OnboardingWelcomeView;
                userType.StaticInitializer = StaticInitializer_111_OnboardingWelcomeView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 112:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_112_LessonReviewExplanationView;
                userType.StaticInitializer = StaticInitializer_112_LessonReviewExplanationView;
                userType.AddMemberName("currentTestQuestion");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 113:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_113_CompletedQuestionResult;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 114:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_114_LessonReviewFinishedView;
                userType.StaticInitializer = StaticInitializer_114_LessonReviewFinishedView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 115:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_115_LessonReviewView;
                userType.StaticInitializer = StaticInitializer_115_LessonReviewView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 116:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.StaticInitializer = StaticInitializer_116_LessonReviewViewModel;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 117:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_117_SyllabusCellView;
                userType.StaticInitializer = StaticInitializer_117_SyllabusCellView;
                userType.AddMemberName("SyllabusCellTrack");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 118:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_118_SyllabusTrack;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 119:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_119_FullAFOQTInstructionView;
                userType.StaticInitializer = StaticInitializer_119_FullAFOQTInstructionView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 120:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_120_TestReviewQuestionCard;
                userType.StaticInitializer = StaticInitializer_120_TestReviewQuestionCard;
                userType.AddMemberName("QuestionResult");
                userType.AddMemberName("HasExplanation");
                userType.AddMemberName("ExplanationVisibility");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 121:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_121_FullAFOQTResultView;
                userType.StaticInitializer = StaticInitializer_121_FullAFOQTResultView;
                userType.AddMemberName("ActiveAcademicAttemptForExplanation");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 122:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_122_CompletedTestData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 123:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                userType.Activator = Activate_123_FullAfoqtScopeDialog;
                userType.StaticInitializer = StaticInitializer_123_FullAfoqtScopeDialog;
                userType.AddMemberName("SelectedPresetKey");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 124:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_124_FullAFOQTTransitionView;
                userType.StaticInitializer = StaticInitializer_124_FullAFOQTTransitionView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 125:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_125_FullTBASInstructionView;
                userType.StaticInitializer = StaticInitializer_125_FullTBASInstructionView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 126:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_126_UAVSimulatorCard;
                userType.StaticInitializer = StaticInitializer_126_UAVSimulatorCard;
                userType.AddMemberName("UseWhiteResultSurface");
                userType.AddMemberName("UAVTestData");
                userType.AddMemberName("CardSurfaceBrush");
                userType.AddMemberName("CardPracticeDropShadowVisibility");
                userType.AddMemberName("CardResultShadowVisibility");
                userType.AddMemberName("CardResultShadowMargin");
                userType.AddMemberName("CardResultShadowOpacity");
                userType.AddMemberName("CardOutlineBrush");
                userType.AddMemberName("CardOutlineThickness");
                userType.AddMemberName("TestTitle");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("CorrectTargetsText");
                userType.AddMemberName("TotalTargetsText");
                userType.AddMemberName("FormattedAverageTime");
                userType.AddMemberName("CorrectRatioBorderBrush");
                userType.AddMemberName("ReactionTimeBorderBrush");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 127:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_127_UAVTestData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 128:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 129:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_129_MTSFullSimulatorCard;
                userType.StaticInitializer = StaticInitializer_129_MTSFullSimulatorCard;
                userType.AddMemberName("UseWhiteResultSurface");
                userType.AddMemberName("MTSTestData");
                userType.AddMemberName("CardSurfaceBrush");
                userType.AddMemberName("CardPracticeDropShadowVisibility");
                userType.AddMemberName("CardResultShadowVisibility");
                userType.AddMemberName("CardResultShadowMargin");
                userType.AddMemberName("CardResultShadowOpacity");
                userType.AddMemberName("CardOutlineBrush");
                userType.AddMemberName("CardOutlineThickness");
                userType.AddMemberName("TestTitleText");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("PassingLineText");
                userType.AddMemberName("BaselineCaptionText");
                userType.AddMemberName("ScoredCaptionText");
                userType.AddMemberName("ExpandedDetailsVisibility");
                userType.AddMemberName("ExpandedDetailsTitleText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 130:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_130_MTSTestData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 131:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_131_RCSSimulatorCard;
                userType.StaticInitializer = StaticInitializer_131_RCSSimulatorCard;
                userType.AddMemberName("UseWhiteResultSurface");
                userType.AddMemberName("RCSTestData");
                userType.AddMemberName("CardSurfaceBrush");
                userType.AddMemberName("CardPracticeDropShadowVisibility");
                userType.AddMemberName("CardResultShadowVisibility");
                userType.AddMemberName("CardResultShadowMargin");
                userType.AddMemberName("CardResultShadowOpacity");
                userType.AddMemberName("CardOutlineBrush");
                userType.AddMemberName("CardOutlineThickness");
                userType.AddMemberName("TestTitleText");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("TrainingModeText");
                userType.AddMemberName("TrainingModeVisibility");
                userType.AddMemberName("TimeOnTargetText");
                userType.AddMemberName("TimeUsedText");
                userType.AddMemberName("LockedOnBrush");
                userType.AddMemberName("ElapsedTimeBrush");
                userType.AddMemberName("MainPerformanceRowVisibility");
                userType.AddMemberName("FullModeSectionScoresVisibility");
                userType.AddMemberName("FullModeHttScoreText");
                userType.AddMemberName("FullModeHttScoreBrush");
                userType.AddMemberName("FullModeAttScoreText");
                userType.AddMemberName("FullModeAttScoreBrush");
                userType.AddMemberName("FullModeComboScoreText");
                userType.AddMemberName("FullModeComboScoreBrush");
                userType.AddMemberName("FullModeHttChevronText");
                userType.AddMemberName("FullModeAttChevronText");
                userType.AddMemberName("FullModeComboChevronText");
                userType.AddMemberName("FullModeExpandedDetailsVisibility");
                userType.AddMemberName("FullModeExpandedDetailsTitleText");
                userType.AddMemberName("FullModeExpandedLockedOnText");
                userType.AddMemberName("FullModeExpandedLockedOnBrush");
                userType.AddMemberName("FullModeExpandedElapsedTimeText");
                userType.AddMemberName("FullModeExpandedTargetBiasVisibility");
                userType.AddMemberName("FullModeExpandedTargetBiasBrush");
                userType.AddMemberName("FullModeExpandedRudderPercentageText");
                userType.AddMemberName("FullModeExpandedMainPercentageText");
                userType.AddMemberName("TargetBiasSectionVisibility");
                userType.AddMemberName("TargetBiasRudderText");
                userType.AddMemberName("TargetBiasMainText");
                userType.AddMemberName("TargetBiasBrush");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 132:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_132_RCSGameData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 133:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_133_FullTBASResultView;
                userType.StaticInitializer = StaticInitializer_133_FullTBASResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 134:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_134_FullTBASTransitionView;
                userType.StaticInitializer = StaticInitializer_134_FullTBASTransitionView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 135:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_135_SecondaryTestSelectionCellView;
                userType.StaticInitializer = StaticInitializer_135_SecondaryTestSelectionCellView;
                userType.AddMemberName("Option");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 136:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_136_SecondaryTestSelectionCellOption;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 137:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_137_SecondaryTestSelectionView;
                userType.StaticInitializer = StaticInitializer_137_SecondaryTestSelectionView;
                userType.AddMemberName("Options");
                userType.AddMemberName("HeaderTitle");
                userType.AddMemberName("IsTBASSection");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 138:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, null);
                userType.StaticInitializer = StaticInitializer_138_IReadOnlyList;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 139:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_139_BCHelpSection;
                userType.StaticInitializer = StaticInitializer_139_BCHelpSection;
                userType.AddMemberName("Title");
                userType.AddMemberName("SectionContent");
                userType.AddMemberName("ImageFolder");
                userType.AddMemberName("ImageSource");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 140:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_140_BCHelpView;
                userType.StaticInitializer = StaticInitializer_140_BCHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 141:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_141_BCMenuView;
                userType.StaticInitializer = StaticInitializer_141_BCMenuView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 142:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 143:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_143_BCReportView;
                userType.StaticInitializer = StaticInitializer_143_BCReportView;
                userType.AddMemberName("ReportTitle");
                userType.AddMemberName("PromptText");
                userType.AddMemberName("ReportSimulatorType");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 144:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_144_SimulatorType;
                userType.AddEnumValue("UAV", global::AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.UAV);
                userType.AddEnumValue("MTS", global::AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.MTS);
                userType.AddEnumValue("RCS", global::AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.RCS);
                userType.AddEnumValue("BlockCounting", global::AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.BlockCounting);
                userType.AddEnumValue("TableReading", global::AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.TableReading);
                userType.AddEnumValue("InstrumentComprehension", global::AFOQTTBASPrep.Services.FeedbackManager.SimulatorType.InstrumentComprehension);
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 145:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_145_BCResultView;
                userType.StaticInitializer = StaticInitializer_145_BCResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 146:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_146_BlockCountingTestView;
                userType.StaticInitializer = StaticInitializer_146_BlockCountingTestView;
                userType.AddMemberName("PromptText");
                userType.AddMemberName("QuestionProgressText");
                userType.AddMemberName("TimerText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 147:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_147_ICHelpView;
                userType.StaticInitializer = StaticInitializer_147_ICHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 148:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_148_ICMenuView;
                userType.StaticInitializer = StaticInitializer_148_ICMenuView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 149:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_149_ICResultView;
                userType.StaticInitializer = StaticInitializer_149_ICResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 150:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_150_InstrumentComprehensionTestView;
                userType.StaticInitializer = StaticInitializer_150_InstrumentComprehensionTestView;
                userType.AddMemberName("QuestionProgressText");
                userType.AddMemberName("TimerText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 151:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_151_TableReadingTestView;
                userType.StaticInitializer = StaticInitializer_151_TableReadingTestView;
                userType.AddMemberName("PromptText");
                userType.AddMemberName("QuestionTextLine1");
                userType.AddMemberName("QuestionTextLine2");
                userType.AddMemberName("QuestionProgressText");
                userType.AddMemberName("TimerText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 152:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_152_TRHelpView;
                userType.StaticInitializer = StaticInitializer_152_TRHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 153:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_153_TRMenuView;
                userType.StaticInitializer = StaticInitializer_153_TRMenuView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 154:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_154_TRResultView;
                userType.StaticInitializer = StaticInitializer_154_TRResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 155:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_155_StandardTestView;
                userType.AddMemberName("TestTitle");
                userType.AddMemberName("QuestionText");
                userType.AddMemberName("ProgressText");
                userType.AddMemberName("RemainingTimeText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 156:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_156_MTSFullBreakView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 157:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_157_MTSHelpSection;
                userType.StaticInitializer = StaticInitializer_157_MTSHelpSection;
                userType.AddMemberName("UseCompactHeader");
                userType.AddMemberName("Title");
                userType.AddMemberName("SectionContent");
                userType.AddMemberName("ImageName");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 158:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_158_MTSFullResultHelpView;
                userType.StaticInitializer = StaticInitializer_158_MTSFullResultHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 159:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_159_MTSFullResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 160:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_160_MTSGameView;
                userType.AddMemberName("IsFixedFullRun");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 161:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_161_MTSHelpView;
                userType.StaticInitializer = StaticInitializer_161_MTSHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 162:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_162_MTSMenuView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 163:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_163_MTSReportView;
                userType.StaticInitializer = StaticInitializer_163_MTSReportView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 164:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_164_MTSResultHelpView;
                userType.StaticInitializer = StaticInitializer_164_MTSResultHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 165:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_165_MTSResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 166:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_166_MTSSimulatorView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 167:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_167_RCSBreakView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 168:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_168_RCSGameView;
                userType.AddMemberName("IsFixedFullRun");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 169:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_169_RCSHelpSection;
                userType.StaticInitializer = StaticInitializer_169_RCSHelpSection;
                userType.AddMemberName("Title");
                userType.AddMemberName("SectionContent");
                userType.AddMemberName("ImageSource");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 170:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 171:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_171_RCSHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 172:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 173:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 174:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_174_RCSMappingView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 175:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_175_RCSMenuView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 176:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_176_RCSReportView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 177:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_177_RCSFullResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 178:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_178_RCSResultHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 179:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_179_RCSResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 180:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_180_RCSSimulatorView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 181:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                userType.Activator = Activate_181_MonoGameHost;
                userType.StaticInitializer = StaticInitializer_181_MonoGameHost;
                userType.AddMemberName("OnBackPressed");
                userType.AddMemberName("OnTestComplete");
                userType.AddMemberName("OnUpdateTargetInstruction");
                userType.AddMemberName("CurrentTargetInstruction");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 182:
                xamlType = new global::Microsoft.UI.Xaml.Markup.XamlSystemBaseType(typeName, type);
                break;

            case 183:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.MulticastDelegate"));
                userType.StaticInitializer = StaticInitializer_183_Action;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 184:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Delegate"));
                userType.StaticInitializer = StaticInitializer_184_MulticastDelegate;
                xamlType = userType;
                break;

            case 185:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_185_Delegate;
                xamlType = userType;
                break;

            case 186:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.MulticastDelegate"));
                userType.StaticInitializer = StaticInitializer_186_Action;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 187:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("System.MulticastDelegate"));
                userType.StaticInitializer = StaticInitializer_187_Action;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 188:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_188_UAVGameView;
                userType.AddMemberName("TargetInstructionText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 189:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_189_UAVHelpSection;
                userType.StaticInitializer = StaticInitializer_189_UAVHelpSection;
                userType.AddMemberName("Title");
                userType.AddMemberName("SectionContent");
                userType.AddMemberName("ImageSource");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 190:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_190_UAVHelpView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 191:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_191_UAVMenuScene;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 192:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_192_UAVReportErrorsSuggestionsView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 193:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_193_UAVResultView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 194:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.StaticInitializer = StaticInitializer_194_UAVSimulatorView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 195:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_195_TestInstructionView;
                userType.StaticInitializer = StaticInitializer_195_TestInstructionView;
                userType.AddMemberName("Title");
                userType.AddMemberName("InstructionsText");
                userType.AddMemberName("ComponentLine");
                userType.AddMemberName("QuestionsSummary");
                userType.AddMemberName("TimeLimitSummary");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 196:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_196_SynopsisCard;
                userType.StaticInitializer = StaticInitializer_196_SynopsisCard;
                userType.AddMemberName("TestData");
                userType.AddMemberName("TestTitle");
                userType.AddMemberName("OverallGradeText");
                userType.AddMemberName("QuestionsAnsweredText");
                userType.AddMemberName("TimeUsedText");
                userType.AddMemberName("AverageTimeText");
                userType.AddMemberName("TotalExpectedQuestions");
                userType.AddMemberName("EasyCorrect");
                userType.AddMemberName("EasyIncorrect");
                userType.AddMemberName("ModerateCorrect");
                userType.AddMemberName("ModerateIncorrect");
                userType.AddMemberName("HardCorrect");
                userType.AddMemberName("HardIncorrect");
                userType.AddMemberName("VeryHardCorrect");
                userType.AddMemberName("VeryHardIncorrect");
                userType.AddMemberName("MultiDifficultyVisibility");
                userType.AddMemberName("SingleDifficultyVisibility");
                userType.AddMemberName("SingleTotalQuestions");
                userType.AddMemberName("SingleCorrect");
                userType.AddMemberName("SingleIncorrect");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 197:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_197_TestReviewView;
                userType.StaticInitializer = StaticInitializer_197_TestReviewView;
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 198:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_198_TestSelectionCellView;
                userType.StaticInitializer = StaticInitializer_198_TestSelectionCellView;
                userType.AddMemberName("TestCellOption");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 199:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_199_TestCellOption;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 200:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_200_TestSelectionView;
                userType.StaticInitializer = StaticInitializer_200_TestSelectionView;
                userType.AddMemberName("TestCellOptions");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 201:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, null);
                userType.StaticInitializer = StaticInitializer_201_IReadOnlyList;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;

            case 202:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_202_CompletedTestCard;
                userType.StaticInitializer = StaticInitializer_202_CompletedTestCard;
                userType.AddMemberName("TestData");
                userType.AddMemberName("TestTitle");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("OverallGradeText");
                userType.AddMemberName("QuestionsAnsweredText");
                userType.AddMemberName("QuestionsUnansweredText");
                userType.AddMemberName("TotalExpectedQuestions");
                userType.AddMemberName("EasyCorrect");
                userType.AddMemberName("EasyIncorrect");
                userType.AddMemberName("ModerateCorrect");
                userType.AddMemberName("ModerateIncorrect");
                userType.AddMemberName("HardCorrect");
                userType.AddMemberName("HardIncorrect");
                userType.AddMemberName("VeryHardCorrect");
                userType.AddMemberName("VeryHardIncorrect");
                userType.AddMemberName("MultiDifficultyVisibility");
                userType.AddMemberName("SingleDifficultyVisibility");
                userType.AddMemberName("TotalPossibleQuestions");
                userType.AddMemberName("TotalCorrectQuestions");
                userType.AddMemberName("TotalIncorrectQuestions");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 203:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_203_FullAfoqtPausedRunCard;
                userType.StaticInitializer = StaticInitializer_203_FullAfoqtPausedRunCard;
                userType.AddMemberName("RunState");
                userType.AddMemberName("TitleText");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("ProgressSubtitleText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 204:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_204_FullAfoqtPausedRunCardData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 205:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_205_FullAfoqtTestCard;
                userType.StaticInitializer = StaticInitializer_205_FullAfoqtTestCard;
                userType.AddMemberName("RunData");
                userType.AddMemberName("TitleText");
                userType.AddMemberName("DateTakenText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 206:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_206_FullAfoqtRunCardData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 207:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_207_FullTbasPausedRunCard;
                userType.StaticInitializer = StaticInitializer_207_FullTbasPausedRunCard;
                userType.AddMemberName("RunState");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("ProgressSubtitleText");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 208:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_208_FullTbasPausedRunCardData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 209:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_209_FullTbasTestCard;
                userType.StaticInitializer = StaticInitializer_209_FullTbasTestCard;
                userType.AddMemberName("RunData");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("UavOutcomeText");
                userType.AddMemberName("MtsOutcomeText");
                userType.AddMemberName("CockpitOutcomeText");
                userType.AddMemberName("UavBorderBrush");
                userType.AddMemberName("MtsBorderBrush");
                userType.AddMemberName("CockpitBorderBrush");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 210:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_210_FullTbasRunCardData;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 211:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_211_FullTestsGridCardWrapper;
                userType.StaticInitializer = StaticInitializer_211_FullTestsGridCardWrapper;
                userType.AddMemberName("Item");
                userType.AddMemberName("PausedAfoqtVisibility");
                userType.AddMemberName("PausedTbasVisibility");
                userType.AddMemberName("CompletedAfoqtVisibility");
                userType.AddMemberName("CompletedTbasVisibility");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 212:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_212_FullTestsGridItem;
                userType.SetIsReturnTypeStub();
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 213:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_213_MTSSimulatorCard;
                userType.StaticInitializer = StaticInitializer_213_MTSSimulatorCard;
                userType.AddMemberName("MTSTestData");
                userType.AddMemberName("TestTitleText");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("TimeLimitText");
                userType.AddMemberName("PassingScoreText");
                userType.AddMemberName("MemorizationText");
                userType.AddMemberName("CalculationText");
                userType.AddMemberName("GaugeText");
                userType.AddMemberName("RadioText");
                userType.AddMemberName("MemorizationBrush");
                userType.AddMemberName("CalculationBrush");
                userType.AddMemberName("GaugeBrush");
                userType.AddMemberName("RadioBrush");
                userType.AddMemberName("MemorizationVisibility");
                userType.AddMemberName("CalculationVisibility");
                userType.AddMemberName("GaugeVisibility");
                userType.AddMemberName("RadioVisibility");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 214:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_214_MTSTestCardWrapper;
                userType.StaticInitializer = StaticInitializer_214_MTSTestCardWrapper;
                userType.AddMemberName("MTSTestData");
                userType.AddMemberName("PracticeCardVisibility");
                userType.AddMemberName("FullCardVisibility");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 215:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_215_NoDataCard;
                userType.StaticInitializer = StaticInitializer_215_NoDataCard;
                userType.AddMemberName("Message");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 216:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_216_SpecialTestCard;
                userType.StaticInitializer = StaticInitializer_216_SpecialTestCard;
                userType.AddMemberName("UseResultReviewLane");
                userType.AddMemberName("TestData");
                userType.AddMemberName("TestTitle");
                userType.AddMemberName("DateTakenText");
                userType.AddMemberName("QuestionsCorrect");
                userType.AddMemberName("QuestionsAnswered");
                userType.AddMemberName("ReactionTimeValue");
                userType.AddMemberName("RatioBorderBrush");
                userType.AddMemberName("ReactionTimeBorderBrush");
                userType.AddMemberName("TwoStatBoxVisibility");
                userType.AddMemberName("OneStatBoxVisibility");
                userType.AddMemberName("CardMaxWidth");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 217:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_217_TestCardWrapper;
                userType.StaticInitializer = StaticInitializer_217_TestCardWrapper;
                userType.AddMemberName("TestData");
                userType.AddMemberName("StandardCardVisibility");
                userType.AddMemberName("SpecialCardVisibility");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 218:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.Activator = Activate_218_TreeViewNode;
                userType.StaticInitializer = StaticInitializer_218_TreeViewNode;
                userType.AddMemberName("Children");
                userType.AddMemberName("Content");
                userType.AddMemberName("Depth");
                userType.AddMemberName("HasChildren");
                userType.AddMemberName("HasUnrealizedChildren");
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("Parent");
                userType.SetIsBindable();
                xamlType = userType;
                break;

            case 219:
                userType = new global::Microsoft.UI.Xaml.Markup.XamlUserType(this, typeName, type, null);
                userType.StaticInitializer = StaticInitializer_219_IList;
                userType.CollectionAdd = VectorAdd_219_IList;
                userType.SetIsReturnTypeStub();
                xamlType = userType;
                break;
            }
            return xamlType;
        }
    }
}

#pragma warning restore 1591
