/*
 * Lets the learner build an answer by tapping word tiles. A bank tile flies to a new slot on the
 * answer line and hides; tapping the slot tile sends the bank tile back and collapses the slot. A
 * bank tile and its slot tile point to each other through Tag, each slot border's Tag holds its
 * word, and UpdateGuess rebuilds the parent's guess from those tags in line order. Tapped handlers
 * are detached while a tile moves and reattached when its animation completes, so no tile can be
 * sent twice mid-flight.
 */
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Taldeno.Extensions;
using Taldeno.Models;
using Taldeno.Util;

namespace Taldeno.Controls
{
    public sealed partial class TapChallenge
    {
        /// <summary>
        /// All moves share one duration, so paired X and Y animations end together and hooking
        /// Completed on the Y one alone is enough.
        /// </summary>
        public static readonly double AnimationDuration = 150;

        /// <summary>
        /// Each bank tile's first position, recorded in responseButton_Loaded and read when the
        /// tile is sent back.
        /// </summary>
        private readonly Dictionary<Button, Point> _initialBankButtonPositions;

        public TranslateChallenge ParentChallenge;
        public TranslateElement Te;

        public TapChallenge(TranslateElement te, TranslateChallenge parentChallenge)
        {
            _initialBankButtonPositions = new Dictionary<Button, Point>();

            InitializeComponent();

            Te = te;
            ParentChallenge = parentChallenge;

            // Each tile is wrapped in a styled border inside an inline container so it flows
            // within bankParagraph. That border later takes the empty-slot colour.
            foreach (Button bankButton in Te.TapButtons)
            {
                Border responseBorder = new Border();
                responseBorder.Child = bankButton;
                responseBorder.Style = Utils.GetStyle("TapChallengeBankBorder");
                bankParagraph.Inlines.Add(new InlineUIContainer { Child = responseBorder });

                bankButton.Tapped += bankButton_Tapped;
            }
        }

        private void bankButton_Tapped(object sender, TappedRoutedEventArgs e)
        {
            Button bankButton = (Button)sender;
            bankButton.Tapped -= bankButton_Tapped;

            TextBlock bankButtonTextBlock = (TextBlock)bankButton.Content;
            // Only a tile whose content is a TextBlock gets a slot. Its word is copied into an
            // invisible twin that reserves room on the answer line.
            if (bankButtonTextBlock != null)
            {
                string text = bankButtonTextBlock.Text;

                // Invisible version of original bank button
                Button bankButtonDropTarget = new Button
                {
                    Content = new TextBlock { Text = text, Style = Utils.GetStyle("TapChallengeText") },
                    Style = Utils.GetStyle("TapChallengeButton"),
                    Opacity = 0,
                    Tag = bankButton
                };

                bankButton.Tag = bankButtonDropTarget;

                // Response border
                Border responseBorder = new Border
                {
                    Child = bankButtonDropTarget,
                    Style = Utils.GetStyle("TapChallengeResponseBorder"),
                    Tag = text
                };

                // The slot border's Tag holds the word that UpdateGuess collects, and slots are
                // appended, so words keep tap order.
                InlineUIContainer responseIc = new InlineUIContainer
                {
                    Child = responseBorder
                };
                responseParagraph.Inlines.Add(responseIc);
                
                // The slot's position is known only after layout, so the flight starts from its
                // Loaded handler.
                bankButtonDropTarget.Loaded += responseButton_Loaded;
            }

            e.Handled = true;
        }

        private void responseButton_Loaded(object sender, RoutedEventArgs e)
        {
            Button responseButton = (Button)sender;
            responseButton.Loaded -= responseButton_Loaded;
            Button bankButton = (Button)responseButton.Tag;

            // Measured on a tile's first trip only and reused for later trips and for the return
            // flight.
            if (!_initialBankButtonPositions.ContainsKey(bankButton))
            {
                _initialBankButtonPositions[bankButton] = GraphicsUtils.GetPosition(bankButton, this);
            }
            var originalPos = _initialBankButtonPositions[bankButton];
            Point pos = GraphicsUtils.GetPosition(responseButton, this);
            var tt = (TranslateTransform)bankButton.RenderTransform;
            bankButton.IsEnabled = false;

            // The bank tile flies to its slot on the answer line; there the answer tile takes its
            // place and the bank keeps an empty, coloured slot.
            GraphicsUtils.AnimateDouble(tt, "X", 0, pos.X - originalPos.X, AnimationDuration);
            // Offsets are slot position minus bank position: a tile at (40, 200) going to a slot
            // at (10, 20) moves X from 0 to -30 and Y from 0 to -180.
            Storyboard animation = GraphicsUtils.AnimateDouble(tt, "Y", 0, pos.Y - originalPos.Y, AnimationDuration);
            animation.Completed += (_, __) =>
            {
                responseButton.Opacity = 1;
                bankButton.Opacity = 0;
                ((Border)bankButton.Parent).Background = GraphicsUtils.GetThemeBrush("DuoGray");
                responseButton.Tapped += responseButton_Tapped;
            };

            // Runs as soon as the slot exists, so the guess already includes the word while the
            // tile is still flying.
            UpdateGuess();
        }

        private void responseButton_Tapped(object sender, TappedRoutedEventArgs e)
        {
            Button responseButton = (Button)sender;
            responseButton.Tapped -= responseButton_Tapped;

            // Set alpha of response button to 0
            responseButton.Opacity = 0;
            responseButton.IsEnabled = false;

            // Ugly cast
            Border bankBorder = (Border)responseButton.Parent;
            InlineUIContainer responseIc = (InlineUIContainer)bankBorder.Parent;
            Point pos = GraphicsUtils.GetPosition(responseButton, this);

            // Animate the swap
            ((Border)responseIc.Child).Tag = "";

            Storyboard animation;
            // The slot's Tag was cleared just above, so the UpdateGuess call at the end skips it.
            // The slot stays in the line until its width shrinks to zero and it is removed.
            animation = GraphicsUtils.AnimateDouble(bankBorder, "Width", bankBorder.ActualWidth, 0, AnimationDuration);
            animation.Completed += (_, __) =>
            {
                responseParagraph.Inlines.Remove(responseIc);
            };

            Button bankButton = (Button)responseButton.Tag;
            var originalPos = _initialBankButtonPositions[bankButton];
            var tt = (TranslateTransform)bankButton.RenderTransform;

            GraphicsUtils.AnimateDouble(tt, "X", pos.X - originalPos.X, 0, AnimationDuration);
            animation = GraphicsUtils.AnimateDouble(tt, "Y", pos.Y - originalPos.Y, 0, AnimationDuration);

            animation.Completed += (_, __) =>
            {
                // Ugly Cast
                ((Border)bankButton.Parent).Background = new SolidColorBrush(Colors.Transparent);

                bankButton.Tapped += bankButton_Tapped;
            };

            // The tile reappears at once at the slot, because its transform still holds the
            // outbound offset, and flies back to zero.
            bankButton.Opacity = 1;
            bankButton.IsEnabled = true;

            e.Handled = true;

            UpdateGuess();
        }

        private void UpdateGuess()
        {
            List<string> response = new List<string>();
            foreach (var inline in responseParagraph.Inlines)
            {
                var content = ((Border)((InlineUIContainer)inline).Child).Tag.ToString();
                if (!string.IsNullOrEmpty(content))
                {
                    response.Add(content);
                }
            }

            ParentChallenge.Guess = response.ToArray();
            // Collapsing slots have empty tags and are skipped. With no words left, the guess is
            // an empty array and the check button is disabled.
            ParentChallenge.CheckButton.IsEnabled = response.Count > 0;
        }
    }
}
