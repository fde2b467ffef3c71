using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using SybeRa.Core;

namespace SybeRa;

public sealed class ShadowPhotoView : INotifyPropertyChanged
{
	/// <summary>
	/// Captured when the view is built, so every label stays in that screen's language.
	/// </summary>
	private readonly Language _screenLanguage = UiText.CurrentLanguage;
	public ShadowPhoto Photo { get; }

	public string DateLabel {
		get
		{
			using var _ = UiText.Use(_screenLanguage);
			return ShadowPhotoDates.DateLabel(Photo.DateInfo);
		}
	}

	public string ImageryLabel {
		get
		{
			using var _ = UiText.Use(_screenLanguage);
			return ShadowPhotoDates.ImageryLabel(Photo.DateInfo);
		}
	}

	public string Coordinates {
		get
		{
			using var _ = UiText.Use(_screenLanguage);
			return Photo.Coordinates;
		}
	}

	public string DrawingSize {
		get
		{
			using var _ = UiText.Use(_screenLanguage);
			return Photo.DrawingSize;
		}
	}
	/// <summary>
	/// True only when the imagery label has text.
	/// </summary>
	public bool HasImageryDate => ImageryLabel.Length > 0;

	private BitmapSource? _image;
	/// <summary>
	/// Shown until Complete runs.
	/// </summary>
	private string _message = UiText.Get("ShadowThumbnail.Text001");
	public BitmapSource? Image => _image;
	public string Message => _message;
	public event PropertyChangedEventHandler? PropertyChanged;

	public ShadowPhotoView(ShadowPhoto photo) => Photo = photo;

	/// <summary>
	/// Fields are set before the events are raised, so listeners read the new values. A null image
	/// means loading failed, and the failure text replaces the message.
	/// </summary>
	internal void Complete(BitmapSource? image)
	{
		using var _ = UiText.Use(_screenLanguage);
		_image = image;
		_message = image is null ? UiText.Get("ShadowThumbnail.Text002") : "";
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
	}
}
