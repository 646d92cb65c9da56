/*
 * Runs a three-slide intro carousel. The constructor builds one Image per pack URI and adds it to
 * ImagesPanel, along with a radio button whose Tag holds that slide's index, then shows slide 0.
 * SlideImage updates currentImage, the arrow states and the checked radio, and animates
 * MainViewer's horizontal offset to currentImage * slideWidth. The arrow handlers change
 * currentImage first and then call SlideImage with no argument, while radio clicks pass their
 * parsed Tag. Close sends a navigation message through the MvvmLight Messenger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Messaging;
using Shell.Presentation.IntroHelpers;

namespace Shell.Presentation.View.Intro
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public partial class IntroSlider
    {
        private const string INTRO1_IMAGE = "pack://application:,,,/Presentation/Images/IntroSlide1.png";
        private const string INTRO2_IMAGE = "pack://application:,,,/Presentation/Images/IntroSlide2.png";
        private const string INTRO3_IMAGE = "pack://application:,,,/Presentation/Images/IntroSlide3.png";
        private readonly double slideWidth;
        private int currentImage;
        private readonly List<RadioButton> radiobuttons = new List<RadioButton>();
        private readonly List<Image> images;

        public IntroSlider()
        {
            InitializeComponent();

            images = new List<Image>
            {
                new Image {Source = new BitmapImage(new Uri(INTRO1_IMAGE)), Style= (Style)FindResource("SlideImage")},
                new Image {Source = new BitmapImage(new Uri(INTRO2_IMAGE)), Style= (Style)FindResource("SlideImage")},
                new Image {Source = new BitmapImage(new Uri(INTRO3_IMAGE)), Style= (Style)FindResource("SlideImage")},
            };

            // The width of the first image, set by the SlideImage style, is the scroll step for
            // every slide.
            slideWidth = images[0].Width;

            //Add Images
            for (int i = 0; i < images.Count; i++)
            {
                ImagesPanel.Children.Add(images[i]);

                var rb = new RadioButton
                {
                    GroupName = "RadioImageSelector",
                    Style = (Style)FindResource("RadioButtonNavigation"),
                    Tag = i.ToString(CultureInfo.InvariantCulture)
                };
                // Every radio button shares this handler and is told apart only by its Tag.
                rb.Click += radSelectImage_Click;
                RadioButtonsPanel.Children.Add(rb);
                radiobuttons.Add(rb);
            }

            // Starting at index 0 disables the left arrow, checks the first radio button and
            // animates the offset to 0.
            SlideImage(0);
        }

        /// <summary>
        /// A null imageIdx keeps currentImage as the arrow handlers have already changed it.
        /// </summary>
        private void SlideImage(int? imageIdx=null)
        {
            if (imageIdx.HasValue)
            {
                currentImage = imageIdx.Value;
            }

            // With three images and currentImage 2, 2 + 1 equals 3, so the right arrow is disabled
            // and dimmed to 0.25 opacity.
            RightArrowButton.IsEnabled = currentImage + 1 != images.Count;
            RightArrowButton.Opacity = RightArrowButton.IsEnabled ? 1 : 0.25;

            LeftArrowButton.IsEnabled = currentImage != 0;
            LeftArrowButton.Opacity = LeftArrowButton.IsEnabled ? 1 : 0.25;

            // Checking this button unchecks the others in the "RadioImageSelector" group.
            radiobuttons[currentImage].IsChecked = true;

            // The animation starts from the current offset, so a click during a running slide
            // continues from where the view is. With a width of 600, slide 1 targets an offset of
            // 600.
            var da = new DoubleAnimation
            {
                From = MainViewer.HorizontalOffset,
                To = currentImage * slideWidth,
                DecelerationRatio = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(1000)),
                EasingFunction = new QuadraticEase {EasingMode = EasingMode.EaseOut}
            };

            var storyboard = new Storyboard();
            storyboard.Children.Add(da);
            Storyboard.SetTarget(da, MainViewer);
            // The animation targets AnimatedScrollViewer.CurrentHorizontalOffsetProperty on
            // MainViewer, because HorizontalOffset is read-only on a WPF ScrollViewer.
            Storyboard.SetTargetProperty(da,
                                         new PropertyPath(
                                             AnimatedScrollViewer.CurrentHorizontalOffsetProperty));
            storyboard.Begin();
        }

        private void radSelectImage_Click(object sender, RoutedEventArgs e)
        {
            var imageIndex = ((RadioButton)sender).Tag.ToString();
            if (!string.IsNullOrEmpty(imageIndex))
            {
                SlideImage(Convert.ToInt32(imageIndex));
            }
        }

        private void OnLeftArrowButtonClick(object sender, RoutedEventArgs e)
        {
            // SlideImage disables this arrow at index 0, so the decrement runs only from index 1
            // or higher.
            currentImage--;
            SlideImage();
        }

        private void OnRightArrowButtonClick(object sender, RoutedEventArgs e)
        {
            currentImage++;
            SlideImage();
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Only recipients registered for the "NavigateCloseIntroductionView" token receive
            // this message.
            Messenger.Default.Send("Navigating", "NavigateCloseIntroductionView");
        }
    }
}
