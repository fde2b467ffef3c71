using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SybeRa.Core;

namespace SybeRa;

public partial class PaperNorthPositionsWindow : Window
{
	internal Language ScreenLanguage => _screenLanguage;
	private readonly Language _screenLanguage = UiText.CurrentLanguage;
	private readonly bool _canPick;

	internal IReadOnlyList<PaperNorthPositionRow> Rows { get; }
	public IReadOnlyList<PaperNorthPosition>? Result { get; private set; }
	public PaperNorthPickRequest? PickRequest { get; private set; }

	public PaperNorthPositionsWindow(
		IReadOnlyList<PaperNorthPosition> positions,
		bool canPick = false) : this(
			positions.Select(row => new PaperNorthPositionRow(row, canPick).Input()).ToArray(),
			canPick)
	{
		using var _ = UiText.Use(_screenLanguage);
	}

	public PaperNorthPositionsWindow(
		IReadOnlyList<PaperNorthPositionInput> inputs,
		bool canPick,
		int selectedIndex = -1,
		string error = "")
	{
		using var _ = UiText.Use(_screenLanguage);
		WindowLanguage.SetScreen(this, _screenLanguage);
		InitializeComponent();
		// At most 600 px high and never taller than the work area.
		MaxHeight = System.Math.Min(600, SystemParameters.WorkArea.Height);
		_canPick = canPick;
		Rows = inputs.Select(row => new PaperNorthPositionRow(row, canPick)).ToArray();
		PositionsGrid.ItemsSource = Rows;
		PositionsGrid.SelectedIndex = selectedIndex;
		ErrorText.Text = error;
		// Selection is applied again on Loaded, because scrolling, setting the current cell and
		// focusing need generated rows; the bounds check keeps Rows and Columns indexing valid.
		if (selectedIndex >= 0 && selectedIndex < Rows.Count)
			Loaded += (_, _) =>
			{
				PositionsGrid.SelectedIndex = selectedIndex;
				PositionsGrid.ScrollIntoView(Rows[selectedIndex]);
				PositionsGrid.CurrentCell = new DataGridCellInfo(
					Rows[selectedIndex],
					PositionsGrid.Columns[0]);
				PositionsGrid.Focus();
			};
	}

	private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		using var _ = UiText.Use(_screenLanguage);
		// Selection can change while InitializeComponent is still running, before CopyButton is
		// assigned.
		if (CopyButton is not null)
			CopyButton.IsEnabled = PositionsGrid.SelectedItem is PaperNorthPositionRow;
	}

	private void OnCopy(object sender, RoutedEventArgs e)
	{
		using var _ = UiText.Use(_screenLanguage);
		var selectedIndex = PositionsGrid.SelectedIndex;
		// The copied list is matched to Rows by index, so it must have one entry per row in the
		// same order.
		var copied = PaperNorthPositions.CopyToEnabled(Inputs(), selectedIndex);
		for (var i = 0; i < Rows.Count; i++)
			Rows[i].SetCoordinates(copied[i]);
	}

	private void OnRowGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		using var _ = UiText.Use(_screenLanguage);
		if (e.OriginalSource is FrameworkElement { DataContext: PaperNorthPositionRow row })
			PositionsGrid.SelectedItem = row;
	}

	private void OnPick(object sender, RoutedEventArgs e)
	{
		using var _ = UiText.Use(_screenLanguage);
		if (sender is Button { DataContext: PaperNorthPositionRow row })
			PickRow(row);
	}

	internal void PickRow(PaperNorthPositionRow row)
	{
		using var _ = UiText.Use(_screenLanguage);
		PositionsGrid.SelectedItem = row;
		// Without picking, the click only selects the row.
		if (!_canPick)
			return;
		// Picking closes with DialogResult false and a request carrying the current inputs; a null
		// Result and non-null PickRequest tell a pick apart from a cancel.
		PickRequest = new PaperNorthPickRequest(PositionsGrid.SelectedIndex, Inputs());
		Result = null;
		DialogResult = false;
	}

	private IReadOnlyList<PaperNorthPositionInput> Inputs()
	{
		using var _ = UiText.Use(_screenLanguage);
		return Rows.Select(row => row.Input()).ToArray();
	}

	internal bool TryConfirm()
	{
		using var _ = UiText.Use(_screenLanguage);
		// A failed check shows the message and leaves the dialog open.
		if (!PaperNorthPositions.TryValidate(
			Inputs(),
			out var result,
			out var message)) {
			ErrorText.Text = message;
			return false;
		}
		Result = result;
		ErrorText.Text = "";
		return true;
	}

	private void OnConfirm(object sender, RoutedEventArgs e)
	{
		using var _ = UiText.Use(_screenLanguage);
		if (TryConfirm())
			DialogResult = true;
	}
}

internal sealed class PaperNorthPositionRow : INotifyPropertyChanged
{
	public string Sheet { get; }
	public bool CanPick { get; }
	private bool _enabled;
	public bool Enabled
	{
		get => _enabled;
		set { _enabled = value; Notify(); }
	}
	private string _x;
	public string X
	{
		get => _x;
		set { _x = value; Notify(); }
	}
	private string _y;
	public string Y
	{
		get => _y;
		set { _y = value; Notify(); }
	}
	private PaperNorthCoordinateSource _sourceX;
	private PaperNorthCoordinateSource _sourceY;

	public event PropertyChangedEventHandler? PropertyChanged;
	private void Notify([CallerMemberName] string? property = null) =>
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

	public PaperNorthPositionRow(PaperNorthPosition row, bool canPick)
	{
		Sheet = row.Sheet;
		_enabled = row.Enabled;
		CanPick = canPick;
		_x = PaperNorthPositions.Display(row.X);
		_y = PaperNorthPositions.Display(row.Y);
		// Each source pairs the stored value with the text shown for it.
		_sourceX = new PaperNorthCoordinateSource(row.X, _x);
		_sourceY = new PaperNorthCoordinateSource(row.Y, _y);
	}

	public PaperNorthPositionRow(PaperNorthPositionInput input, bool canPick)
	{
		Sheet = input.Sheet;
		_enabled = input.Enabled;
		CanPick = canPick;
		_x = input.X;
		_y = input.Y;
		// A missing source means no stored value and empty display text.
		_sourceX = input.SourceX ?? new PaperNorthCoordinateSource(null, "");
		_sourceY = input.SourceY ?? new PaperNorthCoordinateSource(null, "");
	}

	internal void SetCoordinates(PaperNorthPositionInput input)
	{
		// Sources are replaced before X and Y raise change notifications, so handlers reading
		// Input() see matching sources.
		_sourceX = input.SourceX ?? new PaperNorthCoordinateSource(null, "");
		_sourceY = input.SourceY ?? new PaperNorthCoordinateSource(null, "");
		X = input.X;
		Y = input.Y;
	}
	internal PaperNorthPositionInput Input() =>
		new(Sheet, Enabled, X, Y, _sourceX, _sourceY);
}
