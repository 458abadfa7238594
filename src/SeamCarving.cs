/*
 * Two Paint.NET effects shrink the image's content by removing low-cost pixel paths, or seams: the
 * vertical effect removes top-to-bottom paths and the horizontal effect removes left-to-right
 * paths. All carving runs in OnSetRenderInfo on a private working surface, wrk, which is refilled
 * from the source on each call. Each pass builds a greedy path from every start pixel using
 * myUtils.FindNearestColor, keeps the cheapest complete one, and shifts the pixels past it by one,
 * leaving transparent pixels at the far edge. OnRender then copies wrk into each requested
 * rectangle and reports through a message box when fewer seams were cut than asked. A help dialog
 * loads an embedded, compressed RTF resource through DecompressString.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;

namespace SeamCarvingEffect
{
	/// <summary>
	/// Supplies the about-box details from assembly-level attributes; each getter indexes [0], so
	/// the matching attribute must exist on the assembly or the getter throws.
	/// </summary>
	public class PluginSupportInfo : IPluginSupportInfo
	{
		public string Author
		{
			get
			{
				return ((AssemblyCopyrightAttribute)GetType().Assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;
			}
		}

		public string Copyright
		{			
			get 
			{
				// Taken from the assembly's description attribute.
				return ((AssemblyDescriptionAttribute)GetType().Assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;
			}
		}
	
		public string DisplayName
		{
			get 
			{
				return ((AssemblyProductAttribute)GetType().Assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;
			}
		}
	
		public Version Version
		{
			get 
			{
				return GetType().Assembly.GetName().Version;
			}
		}
	
		public Uri WebsiteUri
		{
			get 
			{
				return new Uri("https://www.plugin-author.example/pdn");
			}
		}
	}

    public static class myUtils
    {
        /// <summary>
        /// One greedy seam step: returns -1, 0 or 1 as the offset of whichever of color1, color2,
        /// color3 has the smallest squared RGB distance to color, and outputs that distance and
        /// that color. Alpha is ignored in the distance, and a non-opaque candidate is never
        /// chosen. Example: color (100,100,100), color1 (90,100,100) gives 100, color2
        /// (100,100,130) gives 900, color3 equal to color gives 0, so it returns 1 with distance 0.
        /// One step's distance is at most 3 × 255² = 195075.
        /// </summary>
        public static int FindNearestColor(ColorBgra color, ColorBgra color1, ColorBgra color2, ColorBgra color3, out int ColorDistance, out ColorBgra newColor)
        {
            int rdiff = color.R - color2.R;
            int gdiff = color.G - color2.G;
            int bdiff = color.B - color2.B;
            int mindist = (rdiff * rdiff) + (gdiff * gdiff) + (bdiff * bdiff);
            // A non-opaque centre starts at int.MaxValue, so any opaque side candidate beats it.
            // If all three are non-opaque, the result is offset 0 with distance int.MaxValue, and
            // callers check for at least one opaque candidate before calling.
            if (color2.A != 255) mindist = int.MaxValue; // undefined edges are never traversable
            int mindir = 0;
            newColor = color2;

            if (color1.A == 255) // undefined edges as never traversable
            {
                rdiff = color.R - color1.R;
                gdiff = color.G - color1.G;
                bdiff = color.B - color1.B;

                int trydist = (rdiff * rdiff) + (gdiff * gdiff) + (bdiff * bdiff);
                // The strict comparison keeps the centre on a tie with a side.
                if (trydist < mindist)
                {
                    mindist = trydist;
                    mindir = -1;
                    newColor = color1;
                }
            }

            if (color3.A == 255) // undefined edges as never traversable
            {
                rdiff = color.R - color3.R;
                gdiff = color.G - color3.G;
                bdiff = color.B - color3.B;

                int trydist = (rdiff * rdiff) + (gdiff * gdiff) + (bdiff * bdiff);
                // color3 is tested after color1, so on a tie between the two sides the left one
                // (-1) is kept.
                if (trydist < mindist)
                {
                    mindist = trydist;
                    mindir = 1;
                    newColor = color3;
                }
            }

            ColorDistance = mindist;
            return mindir;
        } // FindNearestColor()

    } // end myUtils

    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName="Seam Carving - Vertical")]
	public partial class SeamCarvingEffectPlugin : PropertyBasedEffect
	{
		/// <summary>
		/// These imports serve LoadLocalizedString.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr GetModuleHandle(string lpModuleName);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

		/// <summary>
		/// Gives the string uID of the module moduleName, else fallback. Under Mono the imports
		/// cannot be called, and fallback is what it gives.
		/// </summary>
		static string LoadLocalizedString(string moduleName, uint uID, string fallback)
		{
			// LoadString returns the number of characters copied; zero means the string was not
			// found, and the fallback is returned. Only EntryPointNotFoundException is caught, so
			// any other failure propagates to the caller.
			try
			{
				StringBuilder text = new StringBuilder(256);
				if (LoadString(GetModuleHandle(moduleName), uID, text, text.Capacity) > 0) return text.ToString();
			}
			catch (EntryPointNotFoundException)
			{
			}
			return fallback;
		}

		/// <summary>
		/// Held as fields so that rtb_LinkClicked can reach the OK button after the dialog is
		/// built.
		/// </summary>
		RichTextBox rtb_HelpBox;
		Button btn_HelpBoxOKButton;

    	public static string StaticName
    	{
        	get
       		{
				return "Seam Carving - Vertical";
        	}
    	}

		public static Image StaticIcon
		{
			get
			{
                // Each read builds a new Bitmap from the manifest resource named by the type's
                // namespace plus this file name.
                return new Bitmap(typeof(SeamCarvingEffectPlugin), "SeamCarving.png");
			}
		}
		
        public static string SubmenuName
        {
            get { return SubmenuNames.Photo; }
        }

        /// <summary>
        /// Configurable makes Paint.NET show the dialog built from OnCreatePropertyCollection and
        /// OnCreateConfigUI before rendering.
        /// </summary>
        public SeamCarvingEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable | (EffectFlags)0x2000000000000000L })
        {
        }

		/// <summary>
		/// Opens the clicked link through Paint.NET's shell service, then moves focus back to the
		/// OK button.
		/// </summary>
		private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
		{
			Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
			btn_HelpBoxOKButton.Focus();
		}
		
		/// <summary>
		/// Expects base64 text whose decoded bytes are a 4-byte decompressed length followed by a
		/// GZip stream, and returns the payload decoded as UTF-8. Example: a prefix of 1000
		/// allocates a 1000-byte buffer that the loop fills in chunks. If the stream ends early,
		/// the unfilled bytes stay zero and become NUL characters in the result.
		/// </summary>
		public static string DecompressString(string compressedText)
        {
             byte[] compressedBuffer = Convert.FromBase64String(compressedText);
             using (MemoryStream memoryStream = new MemoryStream())
             {
                 // BitConverter reads the prefix in the machine's byte order, which is
                 // little-endian on x86 and x64.
                 int decompressedLength = BitConverter.ToInt32(compressedBuffer, 0);
                 memoryStream.Write(compressedBuffer, 4, compressedBuffer.Length - 4);
     
                 byte[] decompressedBuffer = new byte[decompressedLength];
     
                 // The stream must be rewound after the write; otherwise GZipStream would start
                 // reading at the end and find no data.
                 memoryStream.Position = 0;
                 using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                 {
                     int offset = 0;
                     while (offset < decompressedBuffer.Length)
                     {
                         int bytesRead = gZipStream.Read(decompressedBuffer, offset, decompressedBuffer.Length - offset);
                         // A zero-byte read marks the end of the compressed data; without this
                         // check a short stream would loop forever.
                         if (bytesRead == 0) break;
                         offset += bytesRead;
                     }
                 }
     
                 return Encoding.UTF8.GetString(decompressedBuffer);
             }
        }

		/// <summary>
		/// Takes a manifest resource name, such as the one set as WindowHelpContent below, reads it
		/// as text, expands it with DecompressString, and shows the resulting RTF in a modal dialog
		/// sized for 96 DPI.
		/// </summary>
		private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
		{
			Assembly myAssembly = Assembly.GetExecutingAssembly();
			String helpRTF = "";

			// GetManifestResourceStream returns null for an unknown name, and the StreamReader
			// constructor then throws ArgumentNullException.
			using (Stream stream = myAssembly.GetManifestResourceStream(helpContent))
			using (StreamReader reader = new StreamReader(stream))
			{
				helpRTF = reader.ReadToEnd();
			}

    		using (Form helpBox = new Form())
    		{
     			helpBox.SuspendLayout();
     			// Sizes below are in 96-DPI units and are scaled to the screen's DPI when the
     			// layout resumes.
     			helpBox.AutoScaleDimensions = new SizeF(96.0f, 96.0f);
     			helpBox.AutoScaleMode = AutoScaleMode.Dpi;

     			// The caption suffix is looked up in user32.dll and falls back to the English
     			// literal when the lookup fails.
     			helpBox.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
     			helpBox.AutoSize = false;
     			helpBox.ClientSize = new Size(564, 392);
     			helpBox.MinimumSize = new Size(330, 282);
     			helpBox.FormBorderStyle = FormBorderStyle.FixedDialog;
     			helpBox.ShowInTaskbar = false;
     			helpBox.MinimizeBox = false;
     			helpBox.StartPosition = FormStartPosition.CenterScreen;
    			if (StaticIcon != null)
    			{
     				helpBox.Icon = Icon.FromHandle((StaticIcon as Bitmap).GetHicon());
    			}
    			else
    			{
     				helpBox.ShowIcon = false;
    			}

    			btn_HelpBoxOKButton = new Button();
    			btn_HelpBoxOKButton.AutoSize = true;
    			btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
    			// Any DialogResult value makes a click close the dialog and end ShowDialog.
    			btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
    			btn_HelpBoxOKButton.Size = new Size(84, 24);
    			// Places the button at the bottom right of the 564×392 client area: 472 = 564 − 84
    			// − 8 and 359 = 392 − 24 − 9.
    			btn_HelpBoxOKButton.Location = new Point(472, 359);
     			btn_HelpBoxOKButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);

     			helpBox.Controls.Add(btn_HelpBoxOKButton);

     			rtb_HelpBox = new RichTextBox();
     			// Spans the full client width and the top 350 pixels, leaving a strip below for
     			// the OK button.
     			rtb_HelpBox.Size = new Size(564, 350);
     			rtb_HelpBox.Location = new Point(0, 0);
     			rtb_HelpBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
     			rtb_HelpBox.DetectUrls = true;
     			rtb_HelpBox.WordWrap = true;
     			rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
     			rtb_HelpBox.BorderStyle = BorderStyle.None;
     			// Keeps the box's current font family and sets its size to 10.
     			rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
     			rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(rtb_LinkClicked);

     			// The RTF is loaded while the box is editable, and the box is set to read-only
     			// afterwards so the user cannot change the text.
     			rtb_HelpBox.ReadOnly = false;
     			rtb_HelpBox.Rtf = DecompressString(helpRTF);
     			rtb_HelpBox.ReadOnly = true;
     			helpBox.Controls.Add(rtb_HelpBox);

     			helpBox.ResumeLayout();

     			// Blocks until the dialog is closed; the using block then disposes the form and
     			// its controls.
     			helpBox.ShowDialog();
    		}
	   }
	   
        public enum PropertyNames
        {
            Amount1
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();
            // The number of seams to remove, defaulting to 1 and ranging from 0 to 200.
            props.Add(new Int32Property(PropertyNames.Amount1, 1, 0, 200));
            return new PropertyCollection(props);
        }

        /// <summary>
        /// Builds the default slider and adds at most one warning. The first applies when the
        /// selection is not exactly one rectangle equal to the whole canvas. The second applies
        /// when there is no partial selection and the image is wider than 800 and taller than 600.
        /// Example: 1920×1080 reads "VERY", 900×700 reads "somewhat", and 800×1000 gets no note
        /// because its width is not above 800.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
             ControlInfo configUI = CreateDefaultConfigUI(props);
             configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Amount to cut");
             
             var region = EnvironmentParameters.GetSelectionAsPdnRegion();
             var regionScans = region.GetRegionScans();
             if ((regionScans.Length != 1) || (regionScans[0] != EnvironmentParameters.SourceSurface.Bounds))
             {
                 // it's wise to avoid drawing a seam through a selection
                 configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.Description, "Note: This effect is not designed to work with selections.\nPress Ctrl-D to deselect before running this effect.");
             }
             else if (regionScans[0].Width > 800 && regionScans[0].Height > 600)
             {
                 // large images lead to long render times
                 configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.Description, "Note: Your image is " + (regionScans[0].Width > 1024 ? "VERY" : "somewhat") + " large.\nPlease be patient. This will take a while.");
             }
             return configUI;
        }

		/// <summary>
		/// A copy of the slider value, read by Render to decide whether a shortfall message is due.
		/// </summary>
		private int Amount1 = 1;
		/// <summary>
		/// The carved image. It is allocated on the first OnSetRenderInfo call and then reused, and
		/// it is the only thing Render copies to the destination.
		/// </summary>
		private Surface wrk = null;

		/// <summary>
		/// Whether the final pass found a complete seam. When it is false and Amount1 is nonzero,
		/// fewer seams were cut than requested.
		/// </summary>
		private bool Something2Do = false;

		/// <summary>
		/// The number of passes that removed a seam, shown in the shortfall message.
		/// </summary>
		private int SuccessfulCuts = 0;

        /// <summary>
        /// Does all the carving before rendering starts. Each pass walks a greedy path from every
        /// column of row 0 and removes the cheapest one. Cost is roughly Amount1 × width × height
        /// steps: 10 seams on a 1000×800 image means 10 × 1000 × 799 neighbour comparisons.
        /// </summary>
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
			Amount1 = newToken.GetProperty<Int32Property>(PropertyNames.Amount1).Value;
			
			if (wrk == null) wrk = new Surface(srcArgs.Bounds.Width, srcArgs.Bounds.Height);
			// Copying the source afresh makes a new Amount1 start from the original image instead
			// of from an already carved one.
			wrk.CopySurface(srcArgs.Surface);

            SuccessfulCuts = 0;
			Something2Do = false;
			if (Amount1 > 0)
			{
				// Each pass searches the already carved wrk, so later seams see the shifted pixels
				// and the transparent right edge from earlier passes.
				for (int pass = 0; pass < Amount1; pass++)
				{
					int bestdist = int.MaxValue;
					List<int> bestMove = new List<int>();
					// Every column in row 0 is tried as a seed.
					for (int seed = 0; seed < wrk.Width; seed++)
					{
                        // Checked once per seed, so a cancel is noticed within one seed's walk.
                        if (IsCancelRequested) return;
						List<int> thisMove = new List<int>();
						int dist = 0;
						thisMove.Add(seed);
						int x = seed;
						ColorBgra basecolor, color1, color2, color3;
						// basecolor is the seam's current pixel; a seed that is not fully opaque
						// cannot start a seam.
						basecolor = wrk[x, 0];
						if (basecolor.A == 255)
						{
							for (int y = 1; y < wrk.Height; y++)
							{
								// Neighbours outside the image stay transparent, so
								// FindNearestColor never moves the path off the left or right
								// edge.
								color1 = ColorBgra.Transparent; // considered 'undefined'
								color2 = ColorBgra.Transparent;
								color3 = ColorBgra.Transparent;

								if (x > 0) color1 = wrk[x - 1, y];
								color2 = wrk[x, y];
								if (x < (wrk.Width - 1)) color3 = wrk[x + 1, y];

								int ColorDistance = 0;
								// If all three pixels below are non-opaque, the path is blocked,
								// and dist is set to int.MaxValue so this seed is discarded.
								if ((color1.A == 255) || (color2.A == 255) || (color3.A == 255))
								{
									// basecolor becomes the chosen pixel, so each step compares
									// against the previous seam pixel, not the seed. Example: from
									// column 5, row 1 offers columns 4, 5 and 6; if 6 wins, row 2
									// compares columns 5, 6 and 7 against that pixel's color.
									int whichWay = myUtils.FindNearestColor(basecolor, color1, color2, color3, out ColorDistance, out basecolor);
									x = x + whichWay;
									dist = dist + ColorDistance;
								}
								else
								{
									dist = int.MaxValue;
									break;
								}
								// A complete seam holds one column per row, so its Count equals
								// the height, and the shift below indexes it by row.
								thisMove.Add(x);
							}
						}
						else
						{
							dist = int.MaxValue;
						}

						if (dist != int.MaxValue)
						{
							// The strict comparison keeps the leftmost seed among equal costs.
							if (dist < bestdist)
							{
								bestMove = thisMove;
								bestdist = dist;
							}
						}
						
					} // for seed
					// Once a pass finds no path, wrk is unchanged, so every remaining pass finds
					// none as well and Something2Do stays false at the end.
					Something2Do = (bestdist < int.MaxValue);
					if (Something2Do)
					{
						SuccessfulCuts = SuccessfulCuts + 1;

						// Shifts every pixel from the seam column rightward one place left and
						// makes the last column transparent. Example: a row [a,b,c,d,e] with its
						// seam at column 2 becomes [a,b,d,e,T]. That transparent column then
						// blocks seeds there and is never chosen as a neighbour.
						for (int y = 0; y < wrk.Height; y++)
						{
                            if (IsCancelRequested) return;

                            for (int x = 0; x < wrk.Width; x++)
							{
								// x ascends, so wrk[x + 1, y] is still unshifted when it is read.
								if (x >= bestMove[y])
								{
									var tmpColor = ColorBgra.Transparent;
									if (x < (wrk.Width - 1))
									{
										tmpColor = wrk[x + 1, y];
									}
									wrk[x, y] = tmpColor;
								}
							} // for x
						} // for y
					}
				} // for pass
			} // if Amount1 > 0

            // The base call stores the render arguments that OnRender reads through DstArgs and
            // SrcArgs.
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
        }

		protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
		{
			// Change the effect's window title
			props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Vertical Seam Carving v5.2";

			// Add help button to effect UI
			props[ControlInfoPropertyNames.WindowHelpContent].Value = "SeamCarvingEffect.SeamCarving.rtz";
			// Tells Paint.NET to show a help button whose content is handled by a callback, with
			// the resource name above as the help content.
			props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;

			base.OnCustomizeConfigUIWindowProperties(props);
		}
		
        /// <summary>
        /// Each rectangle is filled independently from wrk, which OnSetRenderInfo has already
        /// completed.
        /// </summary>
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0) return;
			for (int i = startIndex; i < startIndex + length; ++i)
			{
				Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
			}
        }

        /// <summary>
        /// src is not read: the output comes entirely from wrk. The centre is the midpoint of the
        /// selection bounds; for example, bounds from 0 to 1000 wide give centerX 500.
        /// </summary>
        void Render(Surface dst, Surface src, Rectangle rect)
        {
			Rectangle sel = EnvironmentParameters.SelectionBounds;
			int centerX = ((sel.Right - sel.Left) / 2) + sel.Left;
			int centerY = ((sel.Bottom - sel.Top) / 2) + sel.Top;
			
			/*
				We want to show the block that PaintDotNet considers "modified"
				Even if we modified pixels outside the area, we won't see them
				unless they are in the region
			*/
			
			dst.CopySurface(wrk, rect.Location, rect);

			// Only the rectangle that contains the centre raises the message, so it appears once
			// per render rather than once per tile. With Amount1 of 0 no seam was requested, so no
			// message is shown.
			if (rect.Contains(new Point(centerX, centerY)) && (Something2Do == false) && (Amount1 != 0))
			{
				// Render runs on worker threads, so the message box is marshalled to the UI thread
				// of the active form, or of the first open form when the application is not in front.
				(Form.ActiveForm ?? Application.OpenForms[0]).Invoke(new Action(() =>
				{
					// Zero cuts means the very first pass found no complete opaque path.
					if (SuccessfulCuts == 0)
					{ // there is nothing to cut
						MessageBox.Show("There are no unprotected paths through your photograph.\nYou may need to trim excess transparent areas before trying again.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					else
					{ // stopped because we think anything further will be unsafe
						MessageBox.Show("The maximum safe paths through your photograph have been cut.\nTotal number of seams cut: " + SuccessfulCuts.ToString(), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}));
			} // if we were unable to do the number of wanted steps
        } // Render()
		
  	} // end SeamCarvingEffectPlugin

    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName="Seam Carving - Horizontal")]
	public partial class SeamCarvingEffectHPlugin : PropertyBasedEffect
	{
		/// <summary>
		/// Same string lookup as in the vertical effect: a zero return or a missing entry point
		/// yields the fallback.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr GetModuleHandle(string lpModuleName);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

		/// <summary>
		/// Gives the string uID of the module moduleName, else fallback. Under Mono the imports
		/// cannot be called, and fallback is what it gives.
		/// </summary>
		static string LoadLocalizedString(string moduleName, uint uID, string fallback)
		{
			try
			{
				StringBuilder text = new StringBuilder(256);
				if (LoadString(GetModuleHandle(moduleName), uID, text, text.Capacity) > 0) return text.ToString();
			}
			catch (EntryPointNotFoundException)
			{
			}
			return fallback;
		}

		RichTextBox rtb_HelpBox;
		Button btn_HelpBoxOKButton;

    	public static string StaticName
    	{
        	get
       		{
				return "Seam Carving - Horizontal";
        	}
    	}

		public static Image StaticIcon
		{
			get
			{
                // Resolved relative to SeamCarvingEffectPlugin's namespace, which both classes
                // share.
                return new Bitmap(typeof(SeamCarvingEffectPlugin), "SeamCarvingH.png");
			}
		}
		
        public static string SubmenuName
        {
            get { return SubmenuNames.Photo; }
        }

        /// <summary>
        /// Same options as the vertical effect; only the name and icon differ.
        /// </summary>
        public SeamCarvingEffectHPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable | (EffectFlags)0x2000000000000000L })
        {
        }

		private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
		{
			Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
			btn_HelpBoxOKButton.Focus();
		}
		
		/// <summary>
		/// Same format as the vertical effect's DecompressString: a 4-byte length prefix plus GZip
		/// data, decoded as UTF-8.
		/// </summary>
		public static string DecompressString(string compressedText)
        {
             byte[] compressedBuffer = Convert.FromBase64String(compressedText);
             using (MemoryStream memoryStream = new MemoryStream())
             {
                 int decompressedLength = BitConverter.ToInt32(compressedBuffer, 0);
                 memoryStream.Write(compressedBuffer, 4, compressedBuffer.Length - 4);
     
                 byte[] decompressedBuffer = new byte[decompressedLength];
     
                 memoryStream.Position = 0;
                 using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                 {
                     int offset = 0;
                     while (offset < decompressedBuffer.Length)
                     {
                         int bytesRead = gZipStream.Read(decompressedBuffer, offset, decompressedBuffer.Length - offset);
                         if (bytesRead == 0) break;
                         offset += bytesRead;
                     }
                 }
     
                 return Encoding.UTF8.GetString(decompressedBuffer);
             }
        }

		/// <summary>
		/// Shows the same embedded help resource in the same modal layout, captioned with this
		/// effect's name.
		/// </summary>
		private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
		{
			Assembly myAssembly = Assembly.GetExecutingAssembly();
			String helpRTF = "";

			using (Stream stream = myAssembly.GetManifestResourceStream(helpContent))
			using (StreamReader reader = new StreamReader(stream))
			{
				helpRTF = reader.ReadToEnd();
			}

    		using (Form helpBox = new Form())
    		{
     			helpBox.SuspendLayout();
     			helpBox.AutoScaleDimensions = new SizeF(96.0f, 96.0f);
     			helpBox.AutoScaleMode = AutoScaleMode.Dpi;

     			helpBox.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
     			helpBox.AutoSize = false;
     			helpBox.ClientSize = new Size(564, 392);
     			helpBox.MinimumSize = new Size(330, 282);
     			helpBox.FormBorderStyle = FormBorderStyle.FixedDialog;
     			helpBox.ShowInTaskbar = false;
     			helpBox.MinimizeBox = false;
     			helpBox.StartPosition = FormStartPosition.CenterScreen;
    			if (StaticIcon != null)
    			{
     				helpBox.Icon = Icon.FromHandle((StaticIcon as Bitmap).GetHicon());
    			}
    			else
    			{
     				helpBox.ShowIcon = false;
    			}

    			btn_HelpBoxOKButton = new Button();
    			btn_HelpBoxOKButton.AutoSize = true;
    			btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
    			btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
    			btn_HelpBoxOKButton.Size = new Size(84, 24);
    			btn_HelpBoxOKButton.Location = new Point(472, 359);
     			btn_HelpBoxOKButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);

     			helpBox.Controls.Add(btn_HelpBoxOKButton);

     			rtb_HelpBox = new RichTextBox();
     			rtb_HelpBox.Size = new Size(564, 350);
     			rtb_HelpBox.Location = new Point(0, 0);
     			rtb_HelpBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
     			rtb_HelpBox.DetectUrls = true;
     			rtb_HelpBox.WordWrap = true;
     			rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
     			rtb_HelpBox.BorderStyle = BorderStyle.None;
     			rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
     			rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(rtb_LinkClicked);

     			rtb_HelpBox.ReadOnly = false;
     			rtb_HelpBox.Rtf = DecompressString(helpRTF);
     			rtb_HelpBox.ReadOnly = true;
     			helpBox.Controls.Add(rtb_HelpBox);

     			helpBox.ResumeLayout();

     			helpBox.ShowDialog();
    		}
	   }
	   
        public enum PropertyNames
        {
            Amount1
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();
            // Same 0 to 200 seam count, default 1, as the vertical effect.
            props.Add(new Int32Property(PropertyNames.Amount1, 1, 0, 200));
            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
             ControlInfo configUI = CreateDefaultConfigUI(props);
             configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Amount to cut");

             var region = EnvironmentParameters.GetSelectionAsPdnRegion();
             var regionScans = region.GetRegionScans();
             // Same two warnings as the vertical effect. A partial selection takes priority over
             // the large-image note.
             if ((regionScans.Length != 1) || (regionScans[0] != EnvironmentParameters.SourceSurface.Bounds))
             {
                 // it's wise to avoid drawing a seam through a selection
                 configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.Description, "Note: This effect is not designed to work with selections.\nPress Ctrl-D to deselect before running this effect.");
             }
             else if (regionScans[0].Width > 800 && regionScans[0].Height > 600)
             {
                 // large images lead to long render times
                 configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.Description, "Note: Your image is " + (regionScans[0].Width > 1024 ? "VERY" : "somewhat") + " large.\nPlease be patient. This will take a while.");
             }

			return configUI;
        }

		private int Amount1 = 1;
		private Surface wrk = null;

		private bool Something2Do = false;

		private int SuccessfulCuts = 0;

 	       /// <summary>
 	       /// The transpose of the vertical carving. Here the variable x holds a row and y holds a
 	       /// column, so a seam starts at a row of column 0 and steps one column right at a time,
 	       /// moving up or down by at most one row.
 	       /// </summary>
 	       protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
			Amount1 = newToken.GetProperty<Int32Property>(PropertyNames.Amount1).Value;
			
			if (wrk == null) wrk = new Surface(srcArgs.Bounds.Width, srcArgs.Bounds.Height);
			wrk.CopySurface(srcArgs.Surface);

            SuccessfulCuts = 0;
			Something2Do = false;
			if (Amount1 > 0)
			{
				for (int pass = 0; pass < Amount1; pass++)
				{
					int bestdist = int.MaxValue;
					List<int> bestMove = new List<int>();
					// seed is a row in column 0. Each row is tried in turn.
					for (int seed = 0; seed < wrk.Height; seed++)
					{
                        if (IsCancelRequested) return;
                        List<int> thisMove = new List<int>();
						int dist = 0;
						thisMove.Add(seed);
						int x = seed;
						ColorBgra basecolor, color1, color2, color3;
						// The start pixel is column 0 at row seed.
						basecolor = wrk[0, x];
						if (basecolor.A == 255)
						{
							for (int y = 1; y < wrk.Width; y++)
							{
								color1 = ColorBgra.Transparent; // considered 'undefined'
								color2 = ColorBgra.Transparent;
								color3 = ColorBgra.Transparent;

								// Rows above 0 and below Height − 1 stay transparent, keeping the
								// path inside the image vertically.
								if (x > 0) color1 = wrk[y, x - 1];
								color2 = wrk[y, x];
								if (x < (wrk.Height - 1)) color3 = wrk[y, x + 1];

								int ColorDistance = 0;
								if ((color1.A == 255) || (color2.A == 255) || (color3.A == 255))
								{
									int whichWay = myUtils.FindNearestColor(basecolor, color1, color2, color3, out ColorDistance, out basecolor);
									x = x + whichWay;
									dist = dist + ColorDistance;
								}
								else
								{
									dist = int.MaxValue;
									break;
								}
								// A complete seam holds one row per column, so its Count equals
								// the width.
								thisMove.Add(x);
							}
						}
						else
						{
							dist = int.MaxValue;
						}

						if (dist != int.MaxValue)
						{
							if (dist < bestdist)
							{
								bestMove = thisMove;
								bestdist = dist;
							}
						}
						
					} // for seed
					// As in the vertical effect, a failed pass leaves wrk untouched, so all later
					// passes also fail.
					Something2Do = (bestdist < int.MaxValue);


					if (Something2Do)
					{
						SuccessfulCuts = SuccessfulCuts + 1;

						// In each column, pixels from the seam row downward take the pixel below,
						// and the bottom row becomes transparent. Example: a column [a,b,c,d] with
						// its seam at row 1 becomes [a,c,d,T]. Here x is a real column index again
						// and bestMove[x] is that column's seam row.
						for (int x = 0; x < wrk.Width; x++)
						{
							if (IsCancelRequested) return;
							for (int y = 0; y < wrk.Height; y++)
							{
								// y ascends, so wrk[x, y + 1] is read before it is overwritten.
								if (y >= bestMove[x])
								{
									var tmpColor = ColorBgra.Transparent;
									if (y < (wrk.Height - 1))
									{
										tmpColor = wrk[x, y + 1];
									}
									wrk[x, y] = tmpColor;
								}
							} // for y
						} // for x
					}
				} // for pass
			} // if Amount1 > 0

            // Stores the render arguments that OnRender uses.
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
        }

		protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
		{
			// Change the effect's window title
			props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Horizontal Seam Carving v5.2";

			// Add help button to effect UI
			props[ControlInfoPropertyNames.WindowHelpContent].Value = "SeamCarvingEffect.SeamCarving.rtz";
			props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;

			base.OnCustomizeConfigUIWindowProperties(props);
		}
		
        /// <summary>
        /// Each rectangle is copied from the finished wrk.
        /// </summary>
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0) return;
			for (int i = startIndex; i < startIndex + length; ++i)
			{
				Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
			}
        }

        /// <summary>
        /// As in the vertical effect, the shortfall message is raised only from the rectangle
        /// holding the selection's centre, and only when seams were requested.
        /// </summary>
        void Render(Surface dst, Surface src, Rectangle rect)
        {
			Rectangle sel = EnvironmentParameters.SelectionBounds;
			int centerX = ((sel.Right - sel.Left) / 2) + sel.Left;
			int centerY = ((sel.Bottom - sel.Top) / 2) + sel.Top;
			
			dst.CopySurface(wrk, rect.Location, rect);

			if (rect.Contains(new Point(centerX, centerY)) && (Something2Do == false) && (Amount1 != 0))
			{
				(Form.ActiveForm ?? Application.OpenForms[0]).Invoke(new Action(() =>
				{
					// Zero cuts means no complete left-to-right opaque path existed at the start.
					if (SuccessfulCuts == 0)
					{ // there is nothing to cut
						MessageBox.Show("There are no unprotected paths through your photograph.\nYou may need to trim excess transparent areas before trying again.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					else
					{ // stopped because we think anything further will be unsafe
						MessageBox.Show("The maximum safe paths through your photograph have been cut.\nTotal number of seams cut: " + SuccessfulCuts.ToString(), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}));
			} // if we were unable to do the number of wanted steps
        } // Render()
		
  	} // end SeamCarvingEffectHPlugin
 
} // end SeamCarvingEffect namespace
