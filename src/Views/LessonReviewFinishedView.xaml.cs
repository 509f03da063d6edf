/*
 * Builds the end-of-review screen and hands control back to the caller when the user continues.
 * The constructor picks a random quote and a random button style, and it stores the callback.
 * OnLoaded then plays a staggered entrance animation: each section fades in and scales up from 0.8
 * in turn. Clicking Continue invokes the stored callback.
 */
using AFOQTTBASPrep.Views.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Finished view for lesson review. Shows a congrats heading,
/// a random motivational quote and a Continue button.
/// </summary>
public sealed partial class LessonReviewFinishedView : UserControl
{
    /// <summary>
    /// Set once in the constructor. The parameterless constructor supplies an empty action, so a
    /// click on an instance built that way does nothing.
    /// </summary>
    private readonly Action onDone;

    /// <summary>
    /// Default ctor with a no-op onDone.
    /// </summary>
    public LessonReviewFinishedView() : this(onDone: () => { }) { }

    public LessonReviewFinishedView(Action onDone)
    {
        // Must run first: LoadRandomQuote and ApplyRandomButtonStyle write to named elements such
        // as QuoteTextBlock and DoneButton. Those fields are only assigned by InitializeComponent.
        InitializeComponent();
        this.onDone = onDone;
        LoadRandomQuote();
        ApplyRandomButtonStyle();
    }

    /// <summary>
    /// Same result as calling the constructor directly.
    /// </summary>
    public static LessonReviewFinishedView CreateFinishedView(Action onDone)
    {
        return new LessonReviewFinishedView(onDone);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Each call replays the whole entrance sequence from its starting values.
        StartStaggeredAnimations();
    }

    /// <summary>
    /// Apply a random indigo or gold styled button.
    /// </summary>
    private void ApplyRandomButtonStyle()
    {
        // Next(2) returns 0 or 1, so each of the two styles has an even chance.
        var randomNumber = Random.Shared.Next(2) == 0;
        var styleKey = randomNumber ? "DoneButtonBlueStyle" : "DoneButtonGoldStyle";
        // Looks the key up in this control's own Resources dictionary, so both style keys have to
        // be reachable from there.
        DoneButton.Style = (Style)Resources[styleKey];
    }

    /// <summary>
    /// Load a random motivational quote and author into the quote section.
    /// </summary>
    private void LoadRandomQuote()
    {
        // Each entry is a (quote, author) tuple, and the array is rebuilt on every call. Entries
        // can be added or removed freely because the index below is bounded by Length.
        var motivationQuotes = new[]
        {
            ("Heroism doesn't always happen in a burst of glory. Sometimes small triumphs and large hearts change the course of history.", "Mary Roach"),
            ("Never give in, never give in, never, never, never, never — in nothing, great or small, large or petty— never give in except to convictions of honour and good sense.", "Winston Churchill"),
            ("We live in a world that has walls, and those walls need to be guarded by men with guns.", "Aaron Sork"),
            ("Fortune favors the brave.", "Terence"),
            ("Those who stand for nothing fall for anything.", "Alexander Hamilton"),
            ("The harder the conflict, the more glorious the triumph.", "Thomas Pain"),
            ("We sleep safely at night because rough men stand ready to visit violence on those who would harm us.", "Winston Churchill"),
            ("This nation will remain the land of the free only so long as it is the home of the brave.", "Elmer Davis"),
            ("If you can't experience the humanity of people who don't look like you, you're not civilized enough to be an officer of the peace.", "Ann Medlock"),
            ("No man is entitled to the blessings of freedom unless he be vigilant in its preservation.", "Gen. Douglas MacArthur"),
            ("If your actions inspire others to dream more, learn more, do more and become more, you are a leader.", "John Quincy Adams"),
            ("There are no secrets to success. It is the result of preparation, hard work, learning from failure.", "Colin Powell"),
            ("The pessimist complains about the wind; the optimist expects it to change; the realist adjusts the sails.", "William Arthur Ward"),
            ("People sleep peaceably in their beds at night only because rough men stand ready to do violence on their behalf.", "George Orwell"),
            ("To be prepared against surprise is to be trained. To be prepared for surprise is to be educated.", "James Carse"),
            ("True courage is being afraid, and going ahead and doing your job.", "Norman Schwarzkopf, Jr"),
            ("Never forget that no military leader has ever become great without audacity.", "Carl von Clausewitz"),
            ("Americans never quit.", "General Douglas MacArthur"),
            ("There is no talent here, this is hard work. This is an obsession", "Conor McGregor"),
            ("Doubt is only removed by action. If you're not working then that's where doubt comes in.", "Conor McGregor")
        };

        // Next(Length) returns 0 to Length - 1, so with 20 entries the index is 0 to 19. The
        // chosen tuple is then split into its two parts.
        var (quote, author) = motivationQuotes[Random.Shared.Next(motivationQuotes.Length)];
        QuoteTextBlock.Text = $"\"{quote}\"";
        QuoteAuthorBlock.Text = $"- {author}";
    }

    /// <summary>
    /// Start staggered entrance animations for each section of the finished view.
    /// </summary>
    private void StartStaggeredAnimations()
    {
        // The delays are 0.2, 0.6 and 1.0 s, and each animation lasts 0.8 s. The header runs
        // 0.2–1.0 s, the quote 0.6–1.4 s and the button 1.0–1.8 s, so each section starts 0.4 s
        // before the previous one ends.
        CreateEntranceAnimation(HeaderSection, HeaderScale, delaySeconds: 0.2).Begin();
        CreateEntranceAnimation(QuoteSection, QuoteScale, delaySeconds: 0.6).Begin();
        CreateEntranceAnimation(DoneButton, ButtonScale, delaySeconds: 1.0).Begin();
    }

    /// <summary>
    /// Create a fade-in and scale-up animation for an entrance element with configurable delay.
    /// </summary>
    private static Storyboard CreateEntranceAnimation(FrameworkElement targetElement, ScaleTransform scaleTarget, double delaySeconds)
    {
        // All three animations share this duration, the same delay and the same easing, so fade
        // and scale move in step.
        var duration = TimeSpan.FromSeconds(0.8);
        // EaseOut BackEase overshoots the target slightly before settling, and an amplitude of 0.3
        // keeps that overshoot small.
        var backEaseEntrance = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut };

        var storyboard = new Storyboard();

        var entranceOpacityAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            BeginTime = TimeSpan.FromSeconds(delaySeconds),
            Duration = duration,
            EasingFunction = backEaseEntrance
        };
        // The target is set by object reference and the property by name string. The string must
        // match a property on the element, or Begin cannot resolve it.
        Storyboard.SetTarget(entranceOpacityAnimation, targetElement);
        Storyboard.SetTargetProperty(entranceOpacityAnimation, "Opacity");
        storyboard.Children.Add(entranceOpacityAnimation);

        // The scale animations target the ScaleTransform passed in, not the element itself. For
        // the growth to show, that transform must be the one applied to targetElement.
        var scaleXAnimation = new DoubleAnimation
        {
            From = 0.8,
            To = 1,
            BeginTime = TimeSpan.FromSeconds(delaySeconds),
            Duration = duration,
            EasingFunction = backEaseEntrance
        };
        Storyboard.SetTarget(scaleXAnimation, scaleTarget);
        Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
        storyboard.Children.Add(scaleXAnimation);

        var scaleYAnimation = new DoubleAnimation
        {
            From = 0.8,
            To = 1,
            BeginTime = TimeSpan.FromSeconds(delaySeconds),
            Duration = duration,
            EasingFunction = backEaseEntrance
        };
        Storyboard.SetTarget(scaleYAnimation, scaleTarget);
        Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");
        storyboard.Children.Add(scaleYAnimation);

        // Returned without being started; StartStaggeredAnimations calls Begin on each storyboard.
        return storyboard;
    }

    /// <summary>
    /// Handle Continue button click - hands control back to the caller.
    /// </summary>
    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        // If a caller passes null as the callback, the null-conditional makes the click do
        // nothing.
        this.onDone?.Invoke();
    }
}
