namespace AFOQTTBASPrep.Views
{
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.AFOQTTBASPrepVtableClasses.AFOQTTBASPrep_Views_SyllabusCellViewWinRTTypeDetails))]
    public sealed partial class FullAFOQTInstructionView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer MainScrollViewer;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock PresetSubtitleText;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.Image FullAfoqtPretestIconImage;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock ComponentsSequenceText;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock DescriptionText;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock ExcludedNoteText;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.Button ContinueButton;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock QuestionCountText;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private bool _contentLoaded;

        /// <summary>
        /// Raised on every back click; the view does not navigate by itself.
        /// </summary>
        public event global::System.EventHandler NavigateBackRequested;

        /// <summary>
        /// Raised only when the start button is still allowed at the moment of the click.
        /// </summary>
        public event global::System.EventHandler ContinueRequested;

        public FullAFOQTInstructionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills every field from the preset key. Call it again whenever the preset changes, since
        /// nothing here updates on its own.
        /// </summary>
        public void Configure(string presetKey)
        {
            PresetSubtitleText.Text = global::AFOQTTBASPrep.Models.FullAfoqtRunPlan.PresetDisplayName(presetKey);
            QuestionCountText.Text = global::AFOQTTBASPrep.Models.FullAfoqtRunPlan.QuestionTotalForPreset(presetKey).ToString();
            ComponentsSequenceText.Text = global::AFOQTTBASPrep.Models.FullAfoqtRunPlan.ComponentsArrowSequence(presetKey);
            DescriptionText.Text = global::AFOQTTBASPrep.Models.FullAfoqtPretestOverviewCopy.OverviewDescription(presetKey);
            ExcludedNoteText.Text = global::AFOQTTBASPrep.Models.FullAfoqtPretestOverviewCopy.ExcludedSubtestsNote;
            // The icon URI must be absolute, or the Uri constructor throws and the remaining steps
            // do not run.
            FullAfoqtPretestIconImage.Source = new global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                new global::System.Uri(global::AFOQTTBASPrep.Models.TestConfiguration.FullAfoqtPretestIconUri)
            );
            // StartVisible is read once per call, so the button keeps that reading until the next
            // Configure or click.
            ApplyStartVisibility();
            // Returns to the top so a reused view opens at its start, not where the previous
            // preset left it.
            MainScrollViewer?.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Disables the button as well as collapsing it, and returns the flag so callers act on the
        /// same reading.
        /// </summary>
        private bool ApplyStartVisibility()
        {
            var visible = global::AFOQTTBASPrep.Services.TBASRun.TbasRunHost.StartVisible;
            ContinueButton.IsEnabled = visible;
            ContinueButton.Visibility = visible ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            return visible;
        }

        private void OnBackClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            NavigateBackRequested?.Invoke(this, global::System.EventArgs.Empty);
        }

        private void OnContinueClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The flag is read again at click time. If it has turned false, the button is hidden
            // and no ContinueRequested is raised.
            if (!ApplyStartVisibility())
            { return; }
            ContinueRequested?.Invoke(this, global::System.EventArgs.Empty);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/Tests/FullAFOQTInstructionView/FullAFOQTInstructionView.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void Connect(int connectionId, object target)
        {
            // The XAML compiler assigns these ids, and they must match the markup; ids not listed
            // fall to default and are ignored.
            switch(connectionId)
            {
            case 2:
                this.MainScrollViewer = target.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>();
                break;
            case 3:
                this.PresetSubtitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 4:
                this.FullAfoqtPretestIconImage = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                break;
            case 5:
                this.ComponentsSequenceText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 6:
                this.DescriptionText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 7:
                this.ExcludedNoteText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 8:
                this.ContinueButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ContinueButton).Click += this.OnContinueClick;
                break;
            case 15:
                this.QuestionCountText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
            case 16:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element16 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element16).Click += this.OnBackClick;
                }
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // Always null; this view hands out no binding connector.
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            return returnValue;
        }
    }
}
