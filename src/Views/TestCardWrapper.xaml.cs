/*
 * Shows one completed test as either a standard card or a special card, chosen by whether the
 * test's subject is in a fixed set of three. Setting TestData runs a change callback that
 * refreshes the compiled x:Bind bindings. The two visibility properties are computed on each read
 * and raise no notification of their own, so that refresh is what makes them re-evaluate.
 */
using System.Collections.Generic;
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using System;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;

using WinRT;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class TestCardWrapper : UserControl
    {
        // Define subjects that should use SpecialTestCard
        private static readonly HashSet<TestSubject> SpecialSubjects = new()
        {
            TestSubject.BlockCounting,
            TestSubject.TableReading,
            TestSubject.InstrumentComprehension
        };

        /// <summary>
        /// Registered with a null default and a callback, so each new value reaches
        /// OnTestDataChanged.
        /// </summary>
        public static readonly DependencyProperty TestDataProperty =
            DependencyProperty.Register(
                nameof(TestData),
                typeof(CompletedTestData),
                typeof(TestCardWrapper),
                new PropertyMetadata(null, OnTestDataChanged));

        public CompletedTestData TestData
        {
            get => (CompletedTestData)GetValue(TestDataProperty);
            set => SetValue(TestDataProperty, value);
        }

        // Expose visibility properties for the UI
        public Visibility StandardCardVisibility => IsSpecialTest ? Visibility.Collapsed : Visibility.Visible;
        public Visibility SpecialCardVisibility => IsSpecialTest ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Null data counts as not special, so StandardCardVisibility is Visible and
        /// SpecialCardVisibility is Collapsed.
        /// </summary>
        private bool IsSpecialTest => TestData != null && SpecialSubjects.Contains(TestData.Subject);

        public TestCardWrapper()
        {
            this.InitializeComponent();
        }

        private static void OnTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TestCardWrapper wrapper)
            {
                // Without this call the visibility getters would keep showing the card chosen for
                // the previous TestData.
                wrapper.Bindings.Update();
            }
        }
    }
}
