/*
 * Runs a translation challenge. On load it either builds tappable word tokens over drawn answer
 * lines or falls back to a free-text box, and it can autoplay the prompt audio. Once the prompt
 * text has loaded, it awaits a hint task kept in the block's Tag and rebuilds the prompt as one
 * TextBlock per token, colouring new words and attaching hint tables. Tokens that have hints get a
 * dotted underline and open a positioned popover when tapped. _hintTables and
 * _loadedTranslateTextBlocks are keyed by the same token tag and are cleared together before each
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;
using Taldeno.Extensions;
using Taldeno.Models;
using Taldeno.Util;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.System;
using UI = Windows.UI.Xaml.Controls;

namespace Taldeno.Controls {
	public sealed partial class TranslateChallenge : SessionChallenge {
		/// <summary>
		/// Set only after a popover has been positioned; HideHintPopover does nothing while this is
		/// false.
		/// </summary>
		private bool _showingHint;
		/// <summary>
		/// Maps a token tag such as "translateTextBlock_3" to its hint grid. A duplicate token
		/// index makes Add throw, and the catch below then restores the plain prompt.
		/// </summary>
		private readonly Dictionary<string, Grid> _hintTables = new Dictionary<string, Grid>();
		/// <summary>
		/// Tags whose underline is already drawn, so a repeated Loaded event adds no second Line.
		/// </summary>
		private readonly HashSet<string> _loadedTranslateTextBlocks = new HashSet<string>();
		/// <summary>
		/// Read lazily on the first GetTokenTtsUri call and reused after that.
		/// </summary>
		private string sourceLanguage;

		public double PromptHeight { get; set; }

		public TranslateChallenge() {
			InitializeComponent();
		}

		private async void translate_Loaded(object sender, RoutedEventArgs e) {
			// Adding 23 lets a nearly full row count: a height of 200 gives 223 / 70, which
			// truncates to 3 rows.
			var rows = (int)((tapArea.ActualHeight + 23) / 70);
			var translate = (TranslateElement)DataContext;

			if (translate.GenerateTapTokens(rows, Window.Current.Bounds.Width - 30)) {
				translateInput.Visibility = Visibility.Collapsed;
				tapArea.Opacity = 1;

				for (var i = 0; i < translate.SolutionRows; i++) {
					// Row baselines start at 59 and step by 63, so rows 0, 1 and 2 sit at 59, 122
					// and 185.
					var lineY = i * 63 + 59;
					tapArea.Children.Add(new Line {
						Stroke = GraphicsUtils.GetThemeBrush("DuoBlackLight"),
						StrokeThickness = 2,
						X1 = 0,
						Y1 = lineY,
						X2 = tapArea.ActualWidth,
						Y2 = lineY
					});
				}

				// Added after the lines so the tokens draw above them.
				tapArea.Children.Add(new TapChallenge(translate, this));
			} else {
				tapArea.Visibility = Visibility.Collapsed;
				translateInput.Opacity = 1;
				if (DuoApp.DeviceFamily == "Windows.Desktop") {
					translateInput.Focus(FocusState.Programmatic); // ugh, necessary to get tab-focus
				}
			}

			NormalAudioSource = translate.AudioSource;

			if (DuoApp.Settings.SoundEffectsOn && translate.AutoPlay) {
				await Task.Delay(320);
				Utils.PlaySound(AudioPlayer, NormalAudioSource);
			}
		}

		private void translate_TextChanged(object sender, TextChangedEventArgs e) {
			var tb = (TextBox)sender;
			Guess = tb.Text;
			// Guess keeps the untrimmed text, but Check stays disabled for empty or
			// whitespace-only input.
			CheckButton.IsEnabled = !string.IsNullOrEmpty(tb.Text?.Trim());
		}

		private async void translateRichTextBlock_Loaded(object sender, RoutedEventArgs e) {
			var tb = (RichTextBlock)sender;
			// Expects the first block to be a Paragraph; any other block type makes the cast
			// throw.
			var paragraph = (Paragraph)tb.Blocks.First();

			foreach (var inline in ((TranslateElement)DataContext).Inlines) {
				paragraph.Inlines.Add(inline);
			}

			// Forces a measure pass so ActualHeight is valid before it is stored.
			tb.UpdateLayout();
			PromptHeight = tb.ActualHeight;

			// Skill tests and shortcuts keep the plain prompt with no hints.
			if (CurrentSession.Type == SessionType.SkillTest || CurrentSession.Type == SessionType.Shortcut) {
				return;
			}

			try {
				await Task.Delay(50); // Just to make sure hint loading has probably finished
				// Tag must hold a Task<Hint>. Any failure ends hint setup and leaves the plain
				// prompt.
				var hint = await (Task<Hint>)tb.Tag;
				await Task.Delay(50); // be pretty sure Line layout is done
				_loadedTranslateTextBlocks.Clear();
				_hintTables.Clear();

				// The original inlines are removed here; the catch re-adds them if anything after
				// this point fails.
				paragraph.Inlines.Clear();
				TextBlock hintTextBlock = null;

				foreach (var token in hint.Tokens) {
					var tag = "translateTextBlock_" + token.Index;
					var tokenTextBlock = new TextBlock {
						Text = token.Value.Replace(" ", "\u00A0"),
						Tag = tag
					};

					var newWords = ((TranslateElement)DataContext).NewWords;

					if (newWords != null && newWords.Contains(token.Value?.ToLower())) {
						tokenTextBlock.Foreground = GraphicsUtils.GetThemeBrush("DuoOrange");

						// Only the first new word, and only until the SeenHintPopover setting is
						// set, gets the explanation popover.
						if (hintTextBlock == null && !DuoApp.Settings.SeenHintPopover) {
							DuoApp.Settings.SeenHintPopover = true;
							hintTextBlock = tokenTextBlock;
						}
					}

					// Tokens with no hint rows get no handlers, no underline and no speech
					// request.
					if (token.HintTable != null && token.HintTable.Rows.Length != 0) {
						_hintTables.Add(tag, ConstructHintPopover(token.HintTable));
						tokenTextBlock.Loaded += translateTextBlock_Loaded;
						tokenTextBlock.Tapped += translateTextBlock_Tapped;
						var sourceUri = GetTokenTtsUri(tokenTextBlock.Text);

						if (sourceUri != null) {
							// The returned work is not awaited.
							StorageUtils.GetWebFile(new Uri(sourceUri));
						}
					}

					paragraph.Inlines.Add(new InlineUIContainer { Child = tokenTextBlock });
				}

				if (hintTextBlock != null) {
					ShowHintPopover(hintTextBlock, new TextBlock {
						Text = Utils.GetString("hintExplanation"),
						Style = Utils.GetStyle("HintCell")
					}).FireAndForget();
				}
			} catch {
				paragraph.Inlines.Clear();

				foreach (var inline in ((TranslateElement)DataContext).Inlines) {
					paragraph.Inlines.Add(inline);
				}
			}
		}

		/// <summary>
		/// Column count comes from the headers, or else from the first row's colspans: colspans 2,
		/// none and 1 give 4 columns. Headers take row 0, and at most 4 hint rows follow.
		/// </summary>
		private Grid ConstructHintPopover(HintTable hintTable) {
			var g = new Grid {
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Top
			};

			int cols = 0, offRow = 0;

			if (hintTable.Headers != null) {
				cols = hintTable.Headers.Length;
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				for (var i = 0; i < hintTable.Headers.Length; ++i) {
					var h = new TextBlock {
						Text = hintTable.Headers[i].Token,
						Style = Utils.GetStyle("HintHeader")
					};
					Grid.SetColumn(h, i);
					g.Children.Add(h);
				}

				offRow = 1;
			} else {
				// Rows[0] exists because the caller only builds grids for tables with at least one
				// row.
				cols = hintTable.Rows[0].Cells.Sum(cell => cell.Colspan ?? 1);
			}

			for (var i = 0; i < cols; ++i) {
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			}

			var y = Math.Min(hintTable.Rows.Length, 4);

			for (var i = 0; i < y; ++i) {
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				var row = hintTable.Rows[i];
				var x = 0;

				foreach (var cell in row.Cells) {
					if (cell.Hint != null) {
						var tb = new TextBlock { Style = Utils.GetStyle("HintCell") };
						var s = cell.Hint;

						// Splits the hint on bracketed parts. "go (verb) out" becomes the runs "go
						// ", a dimmed "(verb)" and " out".
						while (!string.IsNullOrEmpty(s)) {
							var p = s.IndexOf("(", StringComparison.Ordinal);

							if (p < 0) {
								tb.Inlines.Add(new Run { Text = s });
								break;
							}

							if (p > 0) {
								tb.Inlines.Add(new Run { Text = s.Substring(0, p) });
							}

							var q = s.IndexOf(")", p, StringComparison.Ordinal);

							// An unclosed "(" dims everything to the end, and then the length
							// check ends the loop.
							if (q < 0) {
								q = s.Length - 1;
							}

							tb.Inlines.Add(new Run {
								Text = s.Substring(p, q - p + 1),
								Foreground = GraphicsUtils.GetThemeBrush("DuoBlackLight")
							});

							if (q + 1 == s.Length) {
								break;
							}

							s = s.Substring(q + 1);
						}

						Grid.SetRow(tb, offRow);
						Grid.SetColumn(tb, x);

						if (cell.Colspan != null) {
							Grid.SetColumnSpan(tb, cell.Colspan.Value);
						}

						g.Children.Add(tb);
					}

					// Cells without a hint still advance x, so the cells after them keep their
					// columns.
					x += cell.Colspan ?? 1;
				}

				++offRow;
			}

			return g;
		}

		private void translateTextBlock_Loaded(object sender, RoutedEventArgs e) {
			var tb = (TextBlock)sender;
			var tag = (string)tb.Tag;

			if (_loadedTranslateTextBlocks.Contains(tag)) {
				return;
			}

			_loadedTranslateTextBlocks.Add(tag);
			// The position is taken relative to LayoutRoot, because the underline is placed in
			// LayoutRoot's row 1.
			var p = tb.GetPosition(LayoutRoot);
			var bottomOffset = Utils.GetResource<Thickness>("SpacingUnit").Left;
			// The width is rounded to an even number: 41.3 gives 2 × round(20.65), so X2 = p.X +
			// 42.
			var l = new Line {
				Tag = ((string)tb.Tag).Replace("TextBlock", "Underline"),
				StrokeThickness = 2,
				StrokeDashArray = new DoubleCollection { 1, 1 },
				X1 = p.X + 2,
				Y1 = p.Y + bottomOffset,
				X2 = p.X + 2 * Math.Round(tb.ActualWidth * 0.5),
				Y2 = p.Y + bottomOffset,
				Stroke = tb.Foreground,
			};

			Grid.SetRow(l, 1);
			LayoutRoot.Children.Add(l);
		}

		private async void translateTextBlock_Tapped(object sender, TappedRoutedEventArgs e) {
			// Marked handled so the tap does not bubble to parent handlers.
			e.Handled = true;
			var tb = (TextBlock)sender;
			// The popover is shown first and speech plays afterwards; the lower-cased word is then
			// recorded as hinted.
			await ShowHintPopover(tb, _hintTables[(string)tb.Tag]);
			var ttsUri = GetTokenTtsUri(tb.Text);

			if (ttsUri != null) {
				Utils.PlaySound(AudioPlayer, ttsUri);
			}

			((TranslateElement)DataContext).HintedWords.Add(tb.Text.ToLower());
		}

		private string GetTokenTtsUri(string token) {
			sourceLanguage = sourceLanguage ?? ((TranslateElement)base.DataContext).SourceLanguage;
			// Returns null when the prompt is not in the user's learning language, or for the "ga"
			// code. Otherwise it builds a URL from the mapped language abbreviation and the
			// lower-cased token.
			return (sourceLanguage != DuoApp.User.LearningLanguage || sourceLanguage == "ga") ?
				null :
				"http://static.tts-cdn.example/tts/" + Utils.LanguageAbbrevs[sourceLanguage] + "/token/" + token.ToLower();
		}

		private async Task ShowHintPopover(TextBlock tb, UIElement content) {
			// The new content is made visible at opacity 0 so its size can be measured before it
			// is positioned and faded in.
			HideHintPopover();
			hintTriangle.Visibility = Visibility.Visible;
			hintBorder.Visibility = Visibility.Visible;
			hintTriangle.Opacity = 0;
			hintBorder.Opacity = 0;
			hintBorder.Child = content;
			await Task.Delay(100); // need this for popup to calc ActualWidth
			_showingHint = true;
			var p = tb.GetPosition(LayoutRoot);
			// Centres the triangle under the token; the 7 offsets the triangle's own half-width.
			hintTriangleTransform.X = p.X + tb.ActualWidth * 0.5 - 7;
			hintTriangleTransform.Y = p.Y + 34;
			var borderX = p.X + (tb.ActualWidth - hintBorder.ActualWidth) * 0.5;
			var maxBorderX = LayoutRoot.ActualWidth + 15 - hintBorder.ActualWidth;

			// Clamps the border to the range from -15 to the root width + 15 - border width. With
			// a root of 400, a border of 200 and a 40-wide token at X 350, borderX = 270 is
			// clamped to 215.
			if (borderX > maxBorderX) {
				borderX = maxBorderX;
			}

			if (borderX < -15) {
				borderX = -15;
			}

			hintBorderTransform.X = borderX;
			hintBorderTransform.Y = p.Y + 43;
			GraphicsUtils.AnimateDouble(hintTriangle, "Opacity", 0, 1, 100, false);
			GraphicsUtils.AnimateDouble(hintBorder, "Opacity", 0, 1, 100, false);
		}
		
		public void HideHintPopover() {
			if (!_showingHint) {
				return;
			}
			hintTriangle.Visibility = Visibility.Collapsed;
			hintBorder.Visibility = Visibility.Collapsed;
			// Also moves both transforms far below the visible area.
			hintTriangleTransform.Y = 65536;
			hintBorderTransform.Y = 65536;
			hintBorder.Child = null;
			_showingHint = false;
		}

		private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
			// Focusing the text box dismisses any open hint.
			HideHintPopover();
		}
	}
}
