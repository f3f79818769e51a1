// Stand-in for the phone's screen: the page on top (and the popup or dialogs over it) as numbered text lines, each
// with what a tap or typing on it does. Registered renderers are created for the elements shown, and a view
// whose renderer gives a TextView shows that view's text, with highlighted ranges in [[ ]].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Widget;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XPlatform = Xamarin.Forms.Platform.Android.Platform;
using Color = Xamarin.Forms.Color;

namespace AndroidHost
{
	class Line
	{
		public string Text;
		public Action Tap;
		public Action<string> Type;
		public string Placeholder;
		public TextView TextView;
	}

	class Screen
	{
		static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> _itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();
		readonly Android.Content.Context _context;
		readonly List<Line> _lines = new List<Line>();

		public Screen(Android.Content.Context context) { _context = context; }

		public IReadOnlyList<Line> Lines => _lines;
		public List<object> Dialogs { get; } = new List<object>();

		/// <summary>Shows the page and the popup and dialogs over it.</summary>
		public void Build(Page page, IEnumerable<object> dialogs)
		{
			_lines.Clear();
			Dialogs.Clear();
			var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
			if (popup != null)
			{
				Add($"== popup over \"{page?.Title}\" ==");
				Walk(popup, null);
			}
			else if (page != null)
			{
				Add($"== {(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title)} ==");
				foreach (var item in page.ToolbarItems)
					Add($"[toolbar {item.Text}]", () => ((IMenuItemController)item).Activate());
				Walk(page, null);
				var shell = Application.Current.MainPage as Shell;
				if (shell?.CurrentItem != null && shell.CurrentItem.Items.Count > 1 && !shell.Navigation.ModalStack.Any())
					foreach (var section in shell.CurrentItem.Items)
						Add($"[tab {section.Title}{(section == shell.CurrentItem.CurrentItem ? " *" : "")}]", () => shell.CurrentItem.CurrentItem = section);
			}
			foreach (var dialog in dialogs)
			{
				Dialogs.Add(dialog);
				switch (dialog)
				{
					case AlertArguments alert:
						Add($"== alert: {alert.Title} ==");
						Add(alert.Message);
						Add($"(answer: {string.Join(" / ", new[] { alert.Accept, alert.Cancel }.Where(s => s != null))})");
						break;
					case ActionSheetArguments sheet:
						Add($"== action sheet: {sheet.Title} ==");
						Add($"(answer: {string.Join(" / ", new[] { sheet.Destruction }.Concat(sheet.Buttons ?? new string[0]).Concat(new[] { sheet.Cancel }).Where(s => s != null))})");
						break;
					case PromptArguments prompt:
						Add($"== prompt: {prompt.Title} ==");
						Add(prompt.Message);
						Add($"(answer: the text, or {prompt.Cancel})");
						break;
				}
			}
		}

		Line Add(string text, Action tap = null)
		{
			var line = new Line { Text = text?.Replace('\r', ' ').Replace('\n', ' ').TrimEnd(), Tap = tap };
			_lines.Add(line);
			return line;
		}

		/// <summary>A tap on the element goes to the nearest tap gesture of it or its parents, else to the list item it is in.</summary>
		static Action TapOf(Element element, Action itemTap)
		{
			for (var e = element; e != null; e = e.Parent)
			{
				// An empty view in the same grid cell with a tap gesture lies over the element and takes its taps.
				var cover = e.Parent is Grid grid && e is View v ? grid.Children.OfType<ContentView>().FirstOrDefault(c => c.Content == null && c.GestureRecognizers.Count > 0
					&& Grid.GetRow(c) == Grid.GetRow(v) && Grid.GetColumn(c) == Grid.GetColumn(v)) : null;
				var gesture = (cover ?? e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
				if (gesture != null)
				{
					var view = cover ?? (View)e;
					return () => gesture.SendTapped(view);
				}
				if (e is ItemsView || e is ListView || e is Page)
					break;
			}
			return itemTap;
		}

		static string Source(ImageSource source) => (source as FileImageSource)?.File ?? (source as UriImageSource)?.Uri?.ToString() ?? (source as FontImageSource)?.Glyph ?? "";

		/// <summary>As Android draws them: a later background span paints over an earlier one, a transparent one too.</summary>
		static string Spanned(TextView view)
		{
			var text = view.Text;
			var lit = new bool[text.Length + 1];
			foreach (var span in (view.TextFormatted as ISpanned)?.Spans ?? new List<SpanRange>())
				if (span.What is BackgroundColorSpan b)
					for (var i = Math.Max(0, span.Start); i < Math.Min(span.End, text.Length); i++) lit[i] = b.BackgroundColor.A != 0;
			var result = new System.Text.StringBuilder();
			for (var i = 0; i < text.Length; i++)
				result.Append(lit[i] && (i == 0 || !lit[i - 1]) ? "[[" : "").Append(text[i]).Append(lit[i] && !lit[i + 1] ? "]]" : "");
			return result.ToString();
		}

		void Walk(Element element, Action itemTap)
		{
			if (element is VisualElement visual)
			{
				if (!visual.IsVisible) return;
				var renderer = XPlatform.GetOrCreateRenderer(visual, _context);
				if (renderer?.View is TextView textView && !(visual is Entry))
				{
					var line = Add(Spanned(textView), () => { if (!textView.PerformClick()) TapOf(element, itemTap)?.Invoke(); });
					if (textView.IsTextSelectable)
					{
						line.TextView = textView;
						line.Text += "  (selectable)";
					}
					return;
				}
			}
			switch (element)
			{
				case Label label:
					var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
					if (!string.IsNullOrWhiteSpace(text))
						Add(text.Trim(), TapOf(label, itemTap));
					if (label.FormattedText != null)
						foreach (var span in label.FormattedText.Spans.Where(s => s.GestureRecognizers.OfType<TapGestureRecognizer>().Any()))
							Add($"[link {span.Text}]", () => span.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(label));
					return;
				case Button button:
					Add($"[{button.Text}]{(button.IsEnabled ? "" : " (disabled)")}", button.IsEnabled ? (Action)button.SendClicked : null);
					return;
				case ImageButton imageButton:
					Add($"[image button {Source(imageButton.Source)}]", imageButton.SendClicked);
					return;
				case SearchBar searchBar:
					var searchLine = Add($"[search {searchBar.Placeholder}] {searchBar.Text}");
					searchLine.Placeholder = searchBar.Placeholder;
					searchLine.Type = t => { searchBar.Text = t; searchBar.OnSearchButtonPressed(); };
					return;
				case Entry entry:
					var entryLine = Add($"[entry {entry.Placeholder}] {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}");
					entryLine.Placeholder = entry.Placeholder;
					// On a search field the user ends with the keyboard's search key, as on a search bar.
					entryLine.Type = t => { entry.Text = t; if (entry.ReturnType == ReturnType.Search) entry.SendCompleted(); };
					return;
				case Editor editor:
					var editorLine = Add($"[editor {editor.Placeholder}] {editor.Text}");
					editorLine.Placeholder = editor.Placeholder;
					editorLine.Type = t => editor.Text = t;
					return;
				case Switch toggle:
					Add($"[switch {(toggle.IsToggled ? "on" : "off")}]", () => toggle.IsToggled = !toggle.IsToggled);
					return;
				case CheckBox checkBox:
					Add($"[checkbox {(checkBox.IsChecked ? "x" : " ")}]", () => checkBox.IsChecked = !checkBox.IsChecked);
					return;
				case Slider slider:
					Add($"[slider {slider.Value:0.##} of {slider.Minimum:0.##}-{slider.Maximum:0.##}]").Type = t => slider.Value = double.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
					return;
				case Picker picker:
					var pickerLine = Add($"[picker {picker.Title}] {picker.SelectedItem}");
					pickerLine.Placeholder = picker.Title;
					pickerLine.Type = t => picker.SelectedIndex = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, t, StringComparison.OrdinalIgnoreCase)));
					return;
				case ActivityIndicator indicator:
					if (indicator.IsRunning) Add("(busy)");
					return;
				case Image image:
					var imageTap = TapOf(image, null);
					if (imageTap != null) Add($"(image {Source(image.Source)})", imageTap);
					return;
				case WebView web:
					Add($"[web {(web.Source as UrlWebViewSource)?.Url ?? "html"}]");
					return;
				case ListView list:
					WalkList(list);
					return;
				case ItemsView items:
					WalkItems(items);
					return;
			}
			foreach (var child in ((IElementController)element).LogicalChildren.ToList())
				Walk(child, itemTap);
		}

		void WalkList(ListView list)
		{
			var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
			for (var i = 0; i < cells.Count; i++)
			{
				var cell = cells[i];
				var index = i;
				Action tap = () => list.NotifyRowTapped(index, cell);
				switch (cell)
				{
					case ViewCell viewCell when viewCell.View != null: Walk(viewCell.View, tap); break;
					case TextCell textCell: Add(textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " - " + textCell.Detail), tap); break;
				}
			}
		}

		void WalkItems(ItemsView items)
		{
			var source = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
			if ((items as GroupableItemsView)?.IsGrouped == true)
				source = source.SelectMany(g => new[] { g }.Concat((g as IEnumerable)?.Cast<object>() ?? new object[0])).ToList();
			if (source.Count == 0)
			{
				if (items.EmptyView is string empty) Add(empty);
				else if (items.EmptyView is View emptyView) Walk(emptyView, null);
				return;
			}
			var views = _itemViews.GetOrCreateValue(items);
			foreach (var item in source)
			{
				var selectable = items as SelectableItemsView;
				Action tap = selectable != null && selectable.SelectionMode != SelectionMode.None ? () => selectable.SelectedItem = item : (Action)null;
				var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
				if (template == null || item is IEnumerable && !(item is string) && (items as GroupableItemsView)?.IsGrouped == true)
				{
					Add(item?.ToString() ?? "", tap);
					continue;
				}
				if (!views.TryGetValue(item, out var view))
				{
					view = (View)template.CreateContent();
					view.BindingContext = item;
					view.Parent = items;
					views[item] = view;
				}
				Walk(view, tap);
			}
		}
	}
}
