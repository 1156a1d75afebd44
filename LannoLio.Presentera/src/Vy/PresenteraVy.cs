/*
 * Builds and drives the presentation editor: a thumbnail strip on the left, a toolbar, a scaled
 * editing canvas with an overlay for in-place text editing, speaker notes and a status line. Every
 * edit follows the same path. Ögonblick pushes a JSON snapshot of the whole deck, with the current
 * slide index, onto the undo stack. Then the slide's or object's JsonObject is changed in place,
 * Ändrat raises Ändrad, and the canvas and the affected thumbnail are redrawn. Undo and redo swap
 * whole snapshots and rebuild everything through Uppdatera. The _uppdaterar flag marks control
 * updates made by code so their change handlers record no edits, and an open text box is committed
 * through StängTextredigering before selection, slide, scale or history changes.
 */
#pragma warning disable IDE0005, avoid_async_void, avalonia_raw_visual_values, smcs_unused_initonly_constructor_params, SMCS0011

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace LannoLio.Presentera.Vy
{
/// <summary>Redigeringen av presentationen med en tumnageltavla av alla bilder längs sidan.</summary>
public sealed class PresenteraVy : UserControl
	{
	/// <summary>
	/// Spel is replaced as a whole by Byt on undo and redo, so no reference to it or its slides may
	/// be kept across those calls.
	/// </summary>
	public Modell.Bildspel Spel { get; private set; }
	/// <summary>
	/// Index of the shown slide; Uppdatera, Byt and TaBortBild clamp it into 0..Bilder.Count-1.
	/// </summary>
	public int Aktuell { get; private set; }

	/// <summary>
	/// Each entry is a full JSON text of the deck plus the slide index shown when it was taken; a
	/// new edit clears _görOm, and Ögonblick caps _ångra at 200.
	/// </summary>
	private readonly Stack<(string json, int bild)> _ångra = [], _görOm = [];
	private JsonObject AktuellBild
		{
		get
		{
		return Spel.Bild(Aktuell);
		}
		}
	private Modell.Tema Tema
		{
		get
		{
		return Modell.Teman.Hämta(Spel.Tema);
		}
		}
	/// <summary>
	/// Yields the canvas selection only when its "t" value is "text"; the size, bold, italic and
	/// alignment tools act through this and do nothing for shapes or images.
	/// </summary>
	private JsonObject? ValdText
		{
		get
		{
		JsonObject? o = _yta.Vald;
			return o is not null && Modell.J.Str(o, "t") == "text" ? o : null;
		}
		}
	private readonly StackPanel _miniatyrer = new()
		{
		Spacing = 8,
		Margin = new Thickness( 10 )
		};
	private readonly ScrollViewer _miniatyrRullning;
	private readonly Redigeringsyta _yta;
	private readonly Canvas _överlägg;
	private readonly Panel _scen;
	private readonly TextBox _anteckningar;
	private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center };
	private readonly ComboBox _tema;
	private readonly ComboBox _storlek;
	private readonly ToggleButton _fet, _kursiv;
	/// <summary>
	/// _textredigering and _redigeras are set together while an in-place editor is open and cleared
	/// together in StängTextredigering.
	/// </summary>
	private TextBox? _textredigering;
	private JsonObject? _redigeras;
	/// <summary>
	/// True while code writes into the toolbar controls or the notes box, so their change handlers
	/// skip creating undo steps.
	/// </summary>
	private bool _uppdaterar;
	/// <summary>
	/// Makes typing in the notes one undo step per visit to a slide instead of one per keystroke;
	/// VisaBild resets it.
	/// </summary>
	private bool _anteckningSparad;

	/// <summary>Sker efter varje ändring.</summary>
	public event System.Action? Ändrad;

	public PresenteraVy( Modell.Bildspel spel )
		{
		Spel = spel;

		_miniatyrRullning = new ScrollViewer
			{
			Content = _miniatyrer,
			Width = 210
			};
		Border tavla = new()
			{
			Child = _miniatyrRullning,
			BorderThickness = new Thickness( 0, 0, 1, 0 )
			};
		tavla.Classes.Add( "toolbar" );

		_yta = new Redigeringsyta();
		// A new selection first commits any open text box for the old object, then syncs the
		// toolbar.
		_yta.ValÄndrat += () =>
			{
				StängTextredigering();
				VisaVal();
			};
		// The canvas calls Ögonblick before it changes an object, so its edits land in the same
		// undo history.
		_yta.FöreÄndring += Ögonblick;
		_yta.Ändrad += () =>
			{
				Ändrat();
				RitaMiniatyr( Aktuell );
			};
		// Posted so the text box opens after the current input event has been handled.
		_yta.RedigeraText += o => Dispatcher.UIThread.Post( () => ÖppnaTextredigering( o ) );
		_yta.KeyDown += Yta_KeyDown;
		_överlägg = new Canvas();
		_scen = new Panel
			{
			Children = { _yta, _överlägg },
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
			};
		Border scenram = new()
			{
			Child = _scen,
			Background = new SolidColorBrush( Color.Parse( "#E4E9EE" ) ),
			Padding = new Thickness( 24 ),
			ClipToBounds = true
			};
		// Refits the 16:9 stage whenever the frame changes size.
		scenram.SizeChanged += ( _, e ) => AnpassaScen( e.NewSize );
		scenram.PointerPressed += ( _, e ) =>
			{
				// Source is the frame itself only when the click lands on the padding around the
				// slide, which clears the selection; clicks on the slide go to the canvas.
				if ( e.Source == scenram )
					{
					_yta.Vald = null;
					VisaVal();
					_yta.InvalidateVisual();
					}
			};

		_anteckningar = new TextBox
			{
			AcceptsReturn = true,
			TextWrapping = TextWrapping.Wrap,
			Height = 90,
			PlaceholderText = "Anteckningar till den här bilden – syns bara för dig",
			Margin = new Thickness( 10, 6 )
			};
		_anteckningar.TextChanged += ( _, _ ) =>
			{
			// TextChanged comes posted, after _uppdaterar is false again, so text that VisaBild wrote
			// (equal to the slide's notes) is told apart by its value.
			if ( _uppdaterar || ( _anteckningar.Text ?? "" ) == Modell.J.Str( AktuellBild, "notes" ) )
				return;
			// Anteckningar hör till bilden – men en skrivning är bara ett ångra-steg
			if ( !_anteckningSparad )
				{
				Ögonblick();
				_anteckningSparad = true;
				}
			// The note is written straight into the current slide's JsonObject; a null Text is
			// stored as an empty string.
			AktuellBild[ "notes" ] = _anteckningar.Text ?? "";
			Ändrat();
			};
		DockPanel centrum = new();
		centrum.Children.Add( _anteckningar );
		centrum.Children.Add( scenram );
		DockPanel.SetDock( _anteckningar, Dock.Bottom );

		_tema = new ComboBox
			{
			ItemsSource = Modell.Teman.Alla.Select( t => t.Namn ).ToList(),
			Width = 120,
			MinHeight = 30
			};
		ToolTip.SetTip( _tema, "Tema – färger och typsnitt för hela presentationen" );
		_tema.SelectionChanged += ( _, _ ) =>
			{
			if ( _uppdaterar || _tema.SelectedIndex < 0 )
				return;
			Ögonblick();
			// The combo box items come from Teman.Alla in order, so SelectedIndex maps straight
			// back to the theme.
			Spel.Tema = Modell.Teman.Alla[ _tema.SelectedIndex ].Id;
			Ändrat();
			// A new theme changes every slide, so all thumbnails are rebuilt, not just the current
			// one.
			Uppdatera();
			};

		_storlek = new ComboBox
			{
			ItemsSource = Storlekar.Select( s => s.ToString( "0" ) ).ToList(),
			Width = 72,
			MinHeight = 30
			};
		ToolTip.SetTip( _storlek, "Textstorlek i den valda textrutan" );
		_storlek.SelectionChanged += ( _, _ ) =>
			{
			if ( _uppdaterar || _storlek.SelectedIndex < 0 || ValdText is not { } o )
				return;
			// Stores the chosen size in "fs" as one undo step.
			ÄndraObjekt( o, x => x[ "fs" ] = Storlekar[ _storlek.SelectedIndex ] );
			};

		_fet = Växel( new TextBlock { Text = "F", FontWeight = FontWeight.Bold }, "Fet (hela textrutan)", "bold" );
		_kursiv = Växel( new TextBlock { Text = "K", FontStyle = FontStyle.Italic, FontWeight = FontWeight.SemiBold }, "Kursiv (hela textrutan)", "italic" );
		StackPanel fg = new() { Spacing = 1 };
		fg.Children.Add( new TextBlock { Text = "A", FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center } );
		fg.Children.Add( new Border { Height = 3, Width = 14, Background = Brushes.DarkOrange } );
		Button färgknapp = Knapp( fg, "Färg på den valda textrutan eller formen" );
		färgknapp.Flyout = Färgväljare();

		WrapPanel verktyg = new() { Orientation = Orientation.Horizontal };
		verktyg.Children.Add( NyBildKnapp() );
		verktyg.Children.Add( Ikonknapp( "M19,19H8V5H19M19,3H8A2,2 0 0,0 6,5V19A2,2 0 0,0 8,21H19A2,2 0 0,0 21,19V5A2,2 0 0,0 19,3M16,1H4A2,2 0 0,0 2,3V17H4V3H16V1Z", "Duplicera bilden", ( _, _ ) => Duplicera() ) );
		verktyg.Children.Add( Ikonknapp( "M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19Z", "Ta bort bilden", ( _, _ ) => TaBortBild() ) );
		verktyg.Children.Add( Ikonknapp( "M7.41,15.41L12,10.83L16.59,15.41L18,14L12,8L6,14L7.41,15.41Z", "Flytta bilden uppåt", ( _, _ ) => FlyttaBild( -1 ) ) );
		verktyg.Children.Add( Ikonknapp( "M7.41,8.58L12,13.17L16.59,8.58L18,10L12,16L6,10L7.41,8.58Z", "Flytta bilden nedåt", ( _, _ ) => FlyttaBild( 1 ) ) );
		verktyg.Children.Add( Avdelare() );
		verktyg.Children.Add( _tema );
		verktyg.Children.Add( Avdelare() );
		verktyg.Children.Add( Textknapp( "M18.5,4L19.66,8.35L18.7,8.61C18.25,7.74 17.79,6.87 17.26,6.43C16.73,6 16.11,6 15.5,6H13V16.5C13,17 13,17.5 13.33,17.75C13.67,18 14.33,18 15,18V19H9V18C9.67,18 10.33,18 10.67,17.75C11,17.5 11,17 11,16.5V6H8.5C7.89,6 7.27,6 6.74,6.43C6.21,6.87 5.75,7.74 5.3,8.61L4.34,8.35L5.5,4H18.5Z", "Textruta", "Lägg till en textruta", ( _, _ ) => NyTextruta() ) );
		verktyg.Children.Add( FormKnapp() );
		verktyg.Children.Add( BildfilKnapp() );
		verktyg.Children.Add( Avdelare() );
		verktyg.Children.Add( _storlek );
		verktyg.Children.Add( _fet );
		verktyg.Children.Add( _kursiv );
		verktyg.Children.Add( färgknapp );
		verktyg.Children.Add( Justera( "left", "Ikon.Vänster", "Vänsterjustera" ) );
		verktyg.Children.Add( Justera( "center", "Ikon.Centrera", "Centrera" ) );
		verktyg.Children.Add( Justera( "right", "Ikon.Höger", "Högerjustera" ) );
		verktyg.Children.Add( Avdelare() );
		verktyg.Children.Add( Ikonknapp( "M2,2H16V16H2V2M22,8V22H8V18H18V8H22Z", "Lägg längst fram", ( _, _ ) => Ordning( true ) ) );
		verktyg.Children.Add( Ikonknapp( "M2,2H16V16H2V2M4,4V14H14V4H4M22,8V22H8V18H10V20H20V10H18V8H22Z", "Lägg längst bak", ( _, _ ) => Ordning( false ) ) );
		verktyg.Children.Add( Ikonknapp( "M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9Z", "Ta bort det valda (Delete)", ( _, _ ) => TaBortObjekt() ) );
		verktyg.Children.Add( Avdelare() );
		verktyg.Children.Add( SpelaKnapp() );
		Border verktygsrad = new()
			{
			Child = verktyg,
			BorderThickness = new Thickness( 0, 0, 0, 1 ),
			Padding = new Thickness( 8, 4 )
			};
		verktygsrad.Classes.Add( "toolbar" );
		Border statusrad = new() { Child = _status };
		statusrad.Classes.Add( "statusbar" );
		DockPanel rot = new()
			{
			Children = { verktygsrad, statusrad, tavla, centrum }
			};
		DockPanel.SetDock( verktygsrad, Dock.Top );
		DockPanel.SetDock( statusrad, Dock.Bottom );
		DockPanel.SetDock( tavla, Dock.Left );
		Content = rot;

		// Registered with the tunnel strategy on the view, so F5 is seen before focused children
		// such as the notes box handle it; Shift+F5 plays from the current slide, F5 from the
		// first. Ctrl+Z / Ctrl+Y undo and redo the whole deck here too, as the shortcut list
		// promises; an open text box is committed first and so undone as one step.
		AddHandler( InputElement.KeyDownEvent, ( _, e ) =>
		{
			if ( e.Key == Key.F5 )
				{
				Spela( e.KeyModifiers.HasFlag( KeyModifiers.Shift ) ? Aktuell : 0 );
				e.Handled = true;
				}
			else if ( e.KeyModifiers == KeyModifiers.Control && e.Key is Key.Z or Key.Y )
				{
				if ( e.Key == Key.Z )
					Ångra();
				else
					GörOm();
				e.Handled = true;
				}
		}, RoutingStrategies.Tunnel );

		// Builds the thumbnails and shows the first slide.
		Uppdatera();
		}

	/// <summary>Om presentationen får ändras.</summary>
	public bool KanÄndras
		{
		get
		{
		// Editing permission lives on the canvas; toolbar handlers and ÖppnaTextredigering read it
		// from there.
		return _yta.KanÄndras;
		}
		set
		{
		_yta.KanÄndras = value;
		}
		}

	public void Fokusera()
		{
		_yta.Focus();
		}

	/// <summary>Spara bildspelet och var i det man är – innan det ska ändras.</summary>
	private void Ögonblick()
		{
		// Serialising to text makes the snapshot independent of later in-place changes to the
		// JsonObjects.
		_ångra.Push( (Spel.TillJson(), Aktuell) );
		// Stack enumerates newest first, so Take(200) keeps the newest 200 and Reverse lets them
		// be pushed back oldest first; with 201 entries only the oldest is dropped.
		if ( _ångra.Count > 200 )
			{
			List<(string, int)> behållna = [.. _ångra.Take( 200 ).Reverse()];
			_ångra.Clear();
			foreach ( (string, int) t in behållna )
				_ångra.Push( t );
			}
		// Any new edit ends the redo chain.
		_görOm.Clear();
		}

	private void Ändrat()
		{
		Ändrad?.Invoke();
		}

	public void Ångra()
		{ Byt( _ångra, _görOm ); }
	public void GörOm()
		{ Byt( _görOm, _ångra ); }

	private void Byt( Stack<(string json, int bild)> från, Stack<(string json, int bild)> till )
		{
		// Commits an open text box first; that commit is itself an undo step, so Ångra with a box
		// open undoes the text just typed.
		StängTextredigering();
		if ( från.Count == 0 )
			return;
		// The present state goes onto the opposite stack, so undo then redo return to the same
		// deck and slide.
		till.Push( (Spel.TillJson(), Aktuell) );
		(string json, int bild) = från.Pop();
		Spel = Modell.Bildspel.Läs( json );
		// The clamp keeps the index valid in case the restored deck has fewer slides.
		Aktuell = System.Math.Clamp( bild, 0, Spel.Bilder.Count - 1 );
		// The old deck's objects are gone, so the selection cannot point into the new one.
		_yta.Vald = null;
		Ändrat();
		Uppdatera();
		}

	/// <summary>Ändra det markerade objektet – ett steg i ångra-historiken.</summary>
	private void ÄndraObjekt( JsonObject o, System.Action<JsonObject> ändring )
		{
		// The snapshot must come before the change, or undo would restore the already changed
		// object.
		Ögonblick();
		ändring( o );
		Ändrat();
		_yta.InvalidateVisual();
		RitaMiniatyr( Aktuell );
		_yta.Focus();
		}

	/// <summary>Hela gränssnittet från bildspelet.</summary>
	public void Uppdatera()
		{
		// Rebuilds all thumbnails, each tied to its index, then shows the current slide; needed
		// after any change to slide count, order or theme.
		Aktuell = System.Math.Clamp( Aktuell, 0, Spel.Bilder.Count - 1 );
		_miniatyrer.Children.Clear();
		for ( int i = 0 ; i < Spel.Bilder.Count ; i++ )
			_miniatyrer.Children.Add( Miniatyr( i ) );
		VisaBild();
		}

	private void VisaBild()
		{
		StängTextredigering();
		_yta.Bild = AktuellBild;
		_yta.Tema = Tema;
		// Drops a selection that belongs to another slide so toolbar actions cannot reach an
		// object that is not shown.
		if ( _yta.Vald is not null && !Modell.Bildspel.Objekt( AktuellBild ).Contains( _yta.Vald ) )
			_yta.Vald = null;
		_yta.InvalidateVisual();
		// Guarded so setting the notes text and the theme index is not taken as user edits.
		_uppdaterar = true;
		_anteckningar.Text = Modell.J.Str( AktuellBild, "notes" );
		_tema.SelectedIndex = Modell.Teman.Alla.ToList().FindIndex( t => t.Id == Spel.Tema );
		_uppdaterar = false;
		// Nyss markerad bild är den som får sina anteckningar skrivna
		_anteckningSparad = false;
		// Marks the current thumbnail with a coloured border and clears the others.
		for ( int i = 0 ; i < _miniatyrer.Children.Count ; i++ )
			if ( _miniatyrer.Children[ i ] is Border ruta )
				ruta.BorderBrush = i == Aktuell ? new SolidColorBrush( Color.Parse( "#2E6F9E" ) ) : Brushes.Transparent;
		_status.Text = $"Bild {Aktuell + 1} av {Spel.Bilder.Count}  ·  Dubbelklicka på en text för att ändra den  ·  F5 spelar upp";
		VisaVal();
		}

	private void VisaVal()
		{
		_uppdaterar = true;
		JsonObject? o = ValdText;
		// Text tools are enabled only for a selected text object while editing is allowed.
		_fet.IsEnabled = _kursiv.IsEnabled = _storlek.IsEnabled = o is not null && KanÄndras;
		// Shows the listed size nearest to the object's "fs". An fs of 30 lies 2 from both 28 and
		// 32, and MinBy keeps the first, so 28 is shown. No selected text gives -1, an empty box.
		_storlek.SelectedIndex = o is null ? -1 : System.Array.IndexOf( Storlekar, Storlekar.MinBy( s => System.Math.Abs( s - Modell.J.Tal( o, "fs", 32 ) ) ) );
		_fet.IsChecked = o is not null && Modell.J.Sant( o, "bold" );
		_kursiv.IsChecked = o is not null && Modell.J.Sant( o, "italic" );
		_uppdaterar = false;
		}

	private Border Miniatyr( int i )
		{
		// The thumbnail draws the slide's own JsonObject, so RitaMiniatyr only has to invalidate
		// it; it ignores hit tests so clicks reach the border.
		BildYta liten = new()
			{
			Bild = Spel.Bild( i ),
			Tema = Tema,
			Width = 176,
			Height = 99,
			IsHitTestVisible = false
			};
		TextBlock tal = new TextBlock { Text = ( i + 1 ).ToString(), Width = 18, VerticalAlignment = VerticalAlignment.Top, Opacity = 0.7, FontSize = 12 };
		Border ram = new()
			{
			Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { tal, liten } },
			BorderThickness = new Thickness( 2 ),
			CornerRadius = new CornerRadius( 4 ),
			Padding = new Thickness( 2 ),
			Background = Brushes.Transparent,
			Cursor = new Cursor( StandardCursorType.Hand )
			};
		// The lambda captures i, so Uppdatera must rebuild the thumbnails whenever slides are
		// inserted, removed or moved.
		ram.PointerPressed += ( _, _ ) => GåTill( i );
		return ram;
		}

	private void RitaMiniatyr( int i )
		{
		// Returns quietly if the index has no thumbnail or its layout differs from what Miniatyr
		// builds.
		if ( i >= _miniatyrer.Children.Count || _miniatyrer.Children[ i ] is not Border ram
		  || ram.Child is not StackPanel rad )
			return;
		foreach ( BildYta ritaren in rad.Children.OfType<BildYta>() )
			{
			ritaren.Tema = Tema;
			ritaren.InvalidateVisual();
			}
		}

	public void GåTill( int i )
		{
		// Out-of-range indexes are ignored, so paging past the first or last slide does nothing.
		if ( i < 0 || i >= Spel.Bilder.Count )
			return;
		StängTextredigering();
		Aktuell = i;
		_yta.Vald = null;
		VisaBild();
		if ( _miniatyrer.Children.Count > i )
			_miniatyrer.Children[ i ].BringIntoView();
		_yta.Focus();
		}

	private void AnpassaScen( Size plats )
		{
		// Takes 48 off for the frame's 24 padding on each side, keeps at least 160 by 90, and fits
		// a 1280 by 720 slide inside. For a 1000 by 600 frame this gives 952 and 552 and a scale
		// of min(0.74375, 0.767) = 0.74375, so 952 by 535 after flooring.
		double a = System.Math.Max( 160, plats.Width - 48 ), h = System.Math.Max( 90, plats.Height - 48 );
		double skala = System.Math.Min( a / Modell.Bildspel.Bredd, h / Modell.Bildspel.Höjd );
		_scen.Width = _yta.Width = System.Math.Floor( Modell.Bildspel.Bredd * skala );
		_scen.Height = _yta.Height = System.Math.Floor( Modell.Bildspel.Höjd * skala );
		// En öppen textruta är förskjuten mot den gamla skalan
		StängTextredigering();
		}

	// ----- Bilder -----
	private void LäggTillBild( JsonObject bild, int plats )
		{
		// Inserts at plats and makes it the current slide; plats may equal Bilder.Count to append.
		Ögonblick();
		Spel.Bilder.Insert( plats, bild );
		Aktuell = plats;
		_yta.Vald = null;
		Ändrat();
		Uppdatera();
		_yta.Focus();
		}

	private void Duplicera()
		{
		LäggTillBild( KopiaMedNyaId( AktuellBild ), Aktuell + 1 );
		}

	/// <summary>En kopia av allt, med nya id-nummer i bilden och dess objekt –
	/// så att inget av objekten delar identitet med ett förstående.</summary>
	private static JsonObject KopiaMedNyaId( JsonObject bild )
		{
		// DeepClone gives a fully separate tree; only the slide and its direct objects get new
		// ids, and entries that are not JSON objects are left as they are.
		JsonObject kopia = (JsonObject)bild.DeepClone();
		kopia[ "id" ] = Modell.J.NyttId();
		foreach ( JsonObject o in Modell.Bildspel.Objekt( kopia ).OfType<JsonObject>() )
			o[ "id" ] = Modell.J.NyttId();
		return kopia;
		}

	private void TaBortBild()
		{
		// The last remaining slide is never removed.
		if ( Spel.Bilder.Count <= 1 )
			return;
		Ögonblick();
		Spel.Bilder.RemoveAt( Aktuell );
		// Removing the last of three slides at index 2 leaves Aktuell at min(2, 1) = 1.
		Aktuell = System.Math.Min( Aktuell, Spel.Bilder.Count - 1 );
		_yta.Vald = null;
		Ändrat();
		Uppdatera();
		}

	private void FlyttaBild( int steg )
		{
		// Moving up from 0 or down from the last slide is refused before any snapshot is taken.
		int ny = Aktuell + steg;
		if ( ny < 0 || ny >= Spel.Bilder.Count )
			return;
		Ögonblick();
		JsonObject bild = AktuellBild;
		// Remove, then insert at the new index: slide 2 moved by +1 lands at index 3 and stays
		// current.
		Spel.Bilder.RemoveAt( Aktuell );
		Spel.Bilder.Insert( ny, bild );
		Aktuell = ny;
		Ändrat();
		Uppdatera();
		}

	private Button NyBildKnapp()
		{
		Button knapp = Textknapp( "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z", "Ny bild", "Lägg till en bild efter den här – välj layout" );
		MenuFlyout layoutmeny = new();
		foreach ( (string id, string namn) i in Modell.Layouter.Alla )
			{
			MenuItem rad = new() { Header = i.namn };
			// Each menu item creates a slide from its layout id and inserts it after the current
			// slide.
			rad.Click += ( _, _ ) => LäggTillBild( Modell.Layouter.NyBild( i.id ), Aktuell + 1 );
			layoutmeny.Items.Add( rad );
			}
		knapp.Flyout = layoutmeny;
		return knapp;
		}

	// ----- Objekt på bilden -----
	private void LäggTillObjekt( JsonObject o )
		{
		Ögonblick();
		// The new object is appended, selected and redrawn as one undo step.
		Modell.Bildspel.Objekt( AktuellBild ).Add( o );
		_yta.Vald = o;
		Ändrat();
		_yta.InvalidateVisual();
		RitaMiniatyr( Aktuell );
		VisaVal();
		_yta.Focus();
		}

	private void NyTextruta()
		{
		// Placed in the 1280 by 720 slide space: 800 wide from x 240, so it is centred
		// horizontally.
		JsonObject o = new()
			{
			[ "id" ] = Modell.J.NyttId(),
			[ "t" ] = "text",
			[ "x" ] = 240,
			[ "y" ] = 300,
			[ "w" ] = 800,
			[ "h" ] = 120,
			[ "html" ] = "<p>Text</p>",
			[ "fs" ] = 32,
			[ "align" ] = "left"
			};
		LäggTillObjekt( o );
		// Posted so the editor opens once the object is drawn and selected.
		Dispatcher.UIThread.Post( () => ÖppnaTextredigering( o ) );
		}

	private Button FormKnapp()
		{
		Button knapp = Textknapp( "M11,13.5V21.5H3V13.5H11M12,2L17.5,11H6.5L12,2M17.5,13C20,13 22,15 22,17.5C22,20 20,22 17.5,22C15,22 13,20 13,17.5C13,15 15,13 17.5,13Z", "Form", "Lägg till en rektangel eller en cirkel" );
		MenuFlyout formmeny = new();
		(string form, string namn, double radie)[] former =
			[ ("rect", "Rektangel", 0), ("rect", "Rundad rektangel", 24), ("ellipse", "Cirkel / ellips", 0) ];
		foreach ( (string form, string namn, double radie) f in former )
			{
			MenuItem rad = new() { Header = f.namn };
			// Every shape starts 300 by 200 at 490, 260, centred on the slide, with "accent"
			// passed as fill; only the form and corner radius differ.
			rad.Click += ( _, _ ) => LäggTillObjekt( Modell.Layouter.Form( 490, 260, 300, 200, "accent", f.form, f.radie ) );
			formmeny.Items.Add( rad );
			}
		knapp.Flyout = formmeny;
		return knapp;
		}

	private Button BildfilKnapp()
		{
		return Textknapp( "M8.5,13.5L11,16.5L14.5,12L19,18H5M21,19V5C21,3.89 20.1,3 19,3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19Z", "Bild", "Lägg in en bild (PNG, JPEG, GIF eller BMP)", async ( _, _ ) => await InfogaBildAsync() );
		}

	private async Task InfogaBildAsync()
		{
		// Needs a window to host the file picker; does nothing when editing is off.
		if ( TopLevel.GetTopLevel( this ) is not Window ägare || !KanÄndras )
			return;
		IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> filer = await ägare.StorageProvider.OpenFilePickerAsync(
			new Avalonia.Platform.Storage.FilePickerOpenOptions
				{
				Title = "Lägg in bild",
				FileTypeFilter = [ new Avalonia.Platform.Storage.FilePickerFileType( "Bilder" )
					{ Patterns = [ "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp" ] } ]
				} );
		// Only a local file path can be read; a cancelled picker or a non-local file ends here.
		if ( filer.Count == 0 || filer[ 0 ].TryGetLocalPath() is not { } sökväg )
			return;
		string src;
		double bw, bh;
		try
			{
			// Små bilder behålls som de är – stora skalas ned och kodas om som PNG
			byte[] råa = await System.IO.File.ReadAllBytesAsync( sökväg );
			using Bitmap b = new( new System.IO.MemoryStream( råa ) );
			bw = b.PixelSize.Width;
			bh = b.PixelSize.Height;
			string ändelse = System.IO.Path.GetExtension( sökväg ).ToLowerInvariant();
			// Files up to 1,500,000 bytes and 2400 pixels wide in PNG, JPEG or GIF are embedded
			// byte for byte as a data URI; anything else, including every BMP, is re-encoded as
			// PNG.
			bool behålls = råa.Length <= 1500000 && bw <= 2400
				&& ( ändelse == ".png" || ändelse == ".jpg" || ändelse == ".jpeg" || ändelse == ".gif" );
			if ( behålls )
				{
				string typ = ändelse == ".png" ? "image/png" : ändelse == ".gif" ? "image/gif" : "image/jpeg";
				src = $"data:{typ};base64,{System.Convert.ToBase64String( råa )}";
				}
			else
				{
				// Scales the longer side down to 1920 and never up. A 4000 by 3000 picture gets
				// 0.48 and becomes 1920 by 1440, and Max(1, …) keeps a very thin picture at least
				// one pixel wide.
				double skala = System.Math.Min( 1, 1920 / System.Math.Max( bw, bh ) );
				using Bitmap nedskalad = b.CreateScaledBitmap( new PixelSize( System.Math.Max( 1, (int)( bw * skala ) ),
					System.Math.Max( 1, (int)( bh * skala ) ) ), BitmapInterpolationMode.HighQuality );
				using System.IO.MemoryStream ut = new();
				nedskalad.Save( ut );
				src = $"data:image/png;base64,{System.Convert.ToBase64String( ut.ToArray() )}";
				}
			}
		catch ( System.Exception )
			{
			// Any failure reading, decoding or re-encoding the file shows this message and adds
			// nothing.
			await LannoLio.Core.Ui.Dialog.VisaAsync ( ägare, "Lägg in bild", "Filen kunde inte läsas som en bild. Presentera kan läsa PNG, JPEG, GIF och BMP." );
			return;
			}
		// The box size uses the original pixel size to fit within 800 by 450 while keeping the
		// aspect ratio, and can enlarge. A 4000 by 3000 picture gives min(0.2, 0.15) = 0.15, so
		// 600 by 450 at 340, 135; a 100 by 100 picture becomes 450 by 450.
		double skalfaktor = System.Math.Min( 800 / bw, 450 / bh );
		double w = System.Math.Round( bw * skalfaktor ), h = System.Math.Round( bh * skalfaktor );
		LäggTillObjekt( new JsonObject
			{
			[ "id" ] = Modell.J.NyttId(),
			[ "t" ] = "image",
			[ "x" ] = System.Math.Round( ( Modell.Bildspel.Bredd - w ) / 2 ),
			[ "y" ] = System.Math.Round( ( Modell.Bildspel.Höjd - h ) / 2 ),
			[ "w" ] = w,
			[ "h" ] = h,
			[ "src" ] = src
			} );
		}

	/// <summary>Tar bort det valda objektet (Delete, och Radera i programmets meny).</summary>
	public void TaBortObjekt()
		{
		// Works on any selected object, not only text.
		if ( _yta.Vald is not { } o || !KanÄndras )
			return;
		Ögonblick();
		Modell.Bildspel.Objekt( AktuellBild ).Remove( o );
		_yta.Vald = null;
		Ändrat();
		_yta.InvalidateVisual();
		RitaMiniatyr( Aktuell );
		VisaVal();
		}

	private void Ordning( bool framåt )
		{
		if ( _yta.Vald is not { } o || !KanÄndras )
			return;
		// The last place in the array serves "Lägg längst fram" and the first place "Lägg längst
		// bak", as the toolbar tooltips pair them.
		JsonArray lista = Modell.Bildspel.Objekt( AktuellBild );
		Ögonblick();
		lista.Remove( o );
		if ( framåt )
			lista.Add( o );
		else
			lista.Insert( 0, o );
		Ändrat();
		_yta.InvalidateVisual();
		RitaMiniatyr( Aktuell );
		}

	// ----- Tangentbord: piltangenterna flyttar det valda, Delete tar bort det -----
	private void Yta_KeyDown( object? sender, KeyEventArgs e )
		{
		// While a text box is open, keys belong to it.
		if ( _textredigering is not null )
			return;
		JsonObject? o = _yta.Vald;
		// Cases are tried in order: arrow keys move a selected object when editing is allowed, and
		// page through slides only otherwise.
		switch ( e.Key )
			{
			// Without a selection, Delete and Backspace fall through to default and stay
			// unhandled.
			case Key.Delete or Key.Back when o is not null:
				TaBortObjekt();
				break;
			case Key.Escape:
				_yta.Vald = null;
				VisaVal();
				_yta.InvalidateVisual();
				break;
			case Key.Enter or Key.F2 when o is not null && Modell.J.Str( o, "t" ) == "text":
				ÖppnaTextredigering( o );
				break;
			case Key.Left or Key.Right or Key.Up or Key.Down
				when o is not null && KanÄndras:
				int steg = e.KeyModifiers.HasFlag( KeyModifiers.Shift ) ? 10 : 1;
				ÄndraObjekt( o, x =>
				{
				if ( e.Key == Key.Left )
					x[ "x" ] = Modell.J.Tal( x, "x" ) - steg;
				if ( e.Key == Key.Right )
					x[ "x" ] = Modell.J.Tal( x, "x" ) + steg;
				if ( e.Key == Key.Up )
					x[ "y" ] = Modell.J.Tal( x, "y" ) - steg;
				if ( e.Key == Key.Down )
					x[ "y" ] = Modell.J.Tal( x, "y" ) + steg;
			} );
				break;
			// Arrow keys also reach this case when nothing is selected or editing is off.
			case Key.PageDown or Key.Right or Key.Down:
				GåTill( Aktuell + 1 );
				break;
			case Key.PageUp or Key.Left or Key.Up:
				GåTill( Aktuell - 1 );
				break;
			default:
				// Unhandled keys return before Handled is set, so they keep routing.
				return;
			}
		e.Handled = true;
		}

	// ----- Textruta över bilden – skriv direkt i den, enkla **fet**, *kursiv* -----
	private void ÖppnaTextredigering( JsonObject o )
		{
		StängTextredigering();
		if ( !KanÄndras )
			return;
		// The box is placed over the object by multiplying its slide rectangle by the canvas
		// scale, which is why AnpassaScen closes it.
		Rect ram = Bildritare.Ruta( o );
		double skala = _yta.Skala;
		// The stored HTML is shown as plain lines for editing and converted back with FrånRader on
		// close.
		string stycken = Modell.Textinnehåll.TillRader( Modell.J.Str( o, "html" ) );
		TextBox tb = new()
			{
			Text = stycken,
			AcceptsReturn = true,
			TextWrapping = TextWrapping.Wrap,
			Width = System.Math.Max( 120, ram.Width * skala ),
			MinHeight = System.Math.Max( 40, ram.Height * skala ),
			FontSize = System.Math.Clamp( Modell.J.Tal( o, "fs", 32 ) * skala, 12, 28 ),
			TextAlignment = Modell.J.Str( o, "align" ) switch
				{
				"center" => TextAlignment.Center,
				"right" => TextAlignment.Right,
				_ => TextAlignment.Left
				}
			};
		ToolTip.SetTip( tb, "Skriv \"• \" först på en rad för en punkt i en lista. " +
			"Ctrl+B, Ctrl+I och Ctrl+U gör det markerade **fett**, *kursivt* eller __understruket__. " +
			"Klicka utanför eller tryck Esc när du är klar." );
		tb.AddHandler( InputElement.KeyDownEvent, ( _, e ) =>
		{
			if ( !e.KeyModifiers.HasFlag( KeyModifiers.Control ) || e.KeyModifiers.HasFlag( KeyModifiers.Alt ) )
				return;
			string? tecken = e.Key switch
				{
				Key.B => "**",
				Key.I => "*",
				Key.U => "__",
				_ => null
				};
			if ( tecken is null )
				return;
			Märk( tb, tecken );
			e.Handled = true;
		}, RoutingStrategies.Tunnel );
		Canvas.SetLeft( tb, ram.X * skala );
		Canvas.SetTop( tb, ram.Y * skala );
		// Clicking elsewhere commits the text through the loss of focus.
		tb.LostFocus += ( _, _ ) => StängTextredigering();
		tb.KeyDown += ( _, e ) =>
		{
			if ( e.Key == Key.Escape )
				{
				StängTextredigering();
				_yta.Focus();
				e.Handled = true;
				}
		};
		_textredigering = tb;
		_redigeras = o;
		// Tag keeps the text as opened, so StängTextredigering can tell whether anything changed.
		tb.Tag = stycken;
		_överlägg.Children.Add( tb );
		tb.Focus();
		tb.SelectAll();
		}

	/// <summary>Märk det markerade med ett märke runt – togglar det om det redan finns där.</summary>
	private static void Märk( TextBox tb, string tecken )
		{
		string s = tb.Text ?? "";
		int a = System.Math.Clamp( System.Math.Min( tb.SelectionStart, tb.SelectionEnd ), 0, s.Length );
		int b = System.Math.Clamp( System.Math.Max( tb.SelectionStart, tb.SelectionEnd ), 0, s.Length );
		int n = tecken.Length;
		// If the selection is already enclosed by the marker, the marker is removed, otherwise the
		// selection is wrapped. Selecting "hej" at 0..3 with "**" gives "**hej**" selected at
		// 2..5; pressing again finds "**" on both sides and returns "hej" at 0..3.
		if ( a >= n && b + n <= s.Length && s[ ( a - n )..a ] == tecken && s.Substring( b, n ) == tecken )
			{
			tb.Text = s[ ..( a - n ) ] + s[ a..b ] + s[ ( b + n ).. ];
			tb.SelectionStart = a - n;
			tb.SelectionEnd = b - n;
			return;
			}
		tb.Text = s[ ..a ] + tecken + s[ a..b ] + tecken + s[ b.. ];
		tb.SelectionStart = a + n;
		tb.SelectionEnd = b + n;
		}

	/// <summary>Skriver in en öppen textruta i bilden – också före sparande, export och molnet.</summary>
	public void StängTextredigering()
		{
		if ( _textredigering is not { } tb || _redigeras is not { } o )
			return;
		// The fields are cleared before the box is removed, so a LostFocus raised during removal
		// returns at once instead of committing twice.
		_textredigering = null;
		_redigeras = null;
		_överlägg.Children.Remove( tb );
		string ny = tb.Text ?? "";
		// Unchanged text adds no undo step.
		if ( ny == (string?)tb.Tag )
			return;
		ÄndraObjekt( o, x => x[ "html" ] = Modell.Textinnehåll.FrånRader( ny ) );
		}

	// ----- Verktygen -----
	private ToggleButton Växel( object innehåll, string tips, string fält )
		{
		ToggleButton t = new() { Content = innehåll };
		t.Classes.Add( "verktyg" );
		ToolTip.SetTip( t, tips );
		t.Click += ( _, _ ) =>
			{
			if ( _uppdaterar || ValdText is not { } o )
				return;
			// The new state comes from the object, not from the button's IsChecked; turning off
			// removes the field instead of storing false, and VisaVal then resyncs the button.
			bool på = !Modell.J.Sant( o, fält );
			ÄndraObjekt( o, x =>
			{
				if ( på )
					x[ fält ] = true;
				else
					x.Remove( fält );
			} );
			VisaVal();
			};
		return t;
		}

	private Button Justera( string justering, string ikon, string tips )
		{
		// The last argument makes the icon name a resource key rather than path data.
		return Ikonknapp( ikon, tips, ( _, _ ) =>
		{
			if ( ValdText is { } o && KanÄndras )
				ÄndraObjekt( o, x => x[ "align" ] = justering );
		}, true );
		}

	private Flyout Färgväljare()
		{
		WrapPanel rutnät = new() { Width = 180 };
		Flyout flyout = new();
		foreach ( uint f in Färger )
			{
			Button knapp = new()
				{
				Width = 24,
				Height = 24,
				Margin = new Thickness( 3 ),
				Padding = new Thickness( 0 ),
				Background = new SolidColorBrush( Color.FromUInt32( f ) ),
				BorderBrush = Brushes.Gray,
				BorderThickness = new Thickness( 1 )
				};
			knapp.Click += ( _, _ ) =>
				{
				// Stores the colour as the string from Teman.Hex and closes the picker.
				SättFärg( Modell.Teman.Hex( f ) );
				flyout.Hide();
				};
			rutnät.Children.Add( knapp );
			}
		Button standard = new()
			{
			Content = "Temats färg",
			Margin = new Thickness( 3, 6, 3, 0 ),
			HorizontalAlignment = HorizontalAlignment.Left
			};
		standard.Click += ( _, _ ) =>
			{
			// null removes the colour field, for the button labelled "Temats färg".
			SättFärg( null );
			flyout.Hide();
			};
		flyout.Content = new StackPanel { Children = { rutnät, standard } };
		return flyout;
		}

	/// <summary>Färgen på den markerade textrutan – eller på formen.</summary>
	private void SättFärg( string? hex )
		{
		if ( _yta.Vald is not { } o || !KanÄndras )
			return;
		// Text objects get "color" and shapes "fill"; other object types, such as images, are left
		// unchanged.
		string? fält = Modell.J.Str( o, "t" ) switch
			{
			"text" => "color",
			"shape" => "fill",
			_ => null
			};
		if ( fält is null )
			return;
		ÄndraObjekt( o, x =>
				{
				if ( hex is null )
					x.Remove( fält );
				else
					x[ fält ] = hex;
				} );
		}

	private Button SpelaKnapp()
		{
		Button knapp = Textknapp( "M8,5.14V19.14L19,12.14L8,5.14Z", "Spela upp", "Visa presentationen i helskärm (F5 från början, Skift+F5 från den här bilden)",
			( _, _ ) => Spela( 0 ) );
		knapp.Classes.Add( "primary" );
		return knapp;
		}

	/// <summary>Visa presentationen i helskärm från bild <paramref name="från"/>.</summary>
	public void Spela( int från )
		{
		// Commits any open text so playback includes it.
		StängTextredigering();
		Uppspelning uppspelning = new( Spel, från );
		// Focus returns to the canvas when playback closes, so the keyboard shortcuts work again.
		uppspelning.Closed += ( _, _ ) => _yta.Focus();
		uppspelning.Show();
		}

	// ----- Små hjälpmetoder -----
	private static Button Knapp( object innehåll, string tips )
		{
		Button knapp = new() { Content = innehåll };
		knapp.Classes.Add( "verktyg" );
		ToolTip.SetTip( knapp, tips );
		return knapp;
		}

	private static Button Ikonknapp( string ikon, string tips, System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> klick, bool resurs = false )
		{
		// With resurs the string is looked up through Ui.Geometri, otherwise it is parsed as path
		// data.
		Button knapp = Knapp( LannoLio.Core.Ui.Ui.Ikon( resurs ? LannoLio.Core.Ui.Ui.Geometri( ikon ) : Geometry.Parse( ikon ) ), tips );
		knapp.Click += klick;
		return knapp;
		}

	private static Button Textknapp( string ikon, string text, string tips,
		System.EventHandler<Avalonia.Interactivity.RoutedEventArgs>? klick = null )
		{
		StackPanel rad = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
		rad.Children.Add( new PathIcon { Data = Geometry.Parse( ikon ), Width = 14, Height = 14 } );
		rad.Children.Add( new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } );
		Button knapp = Knapp( rad, tips );
		// klick is optional because NyBildKnapp and FormKnapp attach flyouts instead.
		if ( klick is not null )
			knapp.Click += klick;
		return knapp;
		}

	private static Border Avdelare()
		{
		Border strecket = new();
		strecket.Classes.Add( "verktygsavdelare" );
		return strecket;
		}

	// Storlekarna textrutorna kan väljas i
	private static readonly double[] Storlekar =
		[ 14, 18, 20, 24, 28, 32, 36, 40, 48, 56, 64, 72, 80, 96, 120 ];

	/// <summary>
	/// Swatches offered by Färgväljare, read as ARGB values through Color.FromUInt32.
	/// </summary>
	private static readonly uint[] Färger =
		[ 0xFFFFFFFF, 0xFF111111, 0xFF1D232B, 0xFF5D6B79, 0xFF2463EB,
		  0xFF38BDF8, 0xFF0B3D2E, 0xFF2F8F5B, 0xFFFACC15, 0xFFC2410C, 0xFFDB2777, 0xFF7A4E9E ];
	}
}
