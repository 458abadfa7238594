// Stand-in for the host program that loads PaintDotNet effect plug-ins, which is on no machine here.
// It does the host's part for src/SeamCarving.cs and no more: load the plug-in, list its effects,
// show what the effect's dialog would, open its help, render in tiles on a worker thread while its
// own window is shown, and save. It is not the product.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.StandIn
{
	/// <summary>
	/// No browser here: it prints the address it was asked to open.
	/// </summary>
	public class ConsoleShellService : IShellService
	{
		public void LaunchUrl(IWin32Window owner, string url)
		{
			Console.WriteLine("LaunchUrl: " + url);
		}
	}

	/// <summary>
	/// One effect on one image and selection, as the host's dialog and renderer drive it.
	/// </summary>
	public class EffectRun
	{
		readonly PropertyBasedEffect effect;
		readonly Surface source;
		readonly Rectangle selection;
		readonly PropertyCollection props;
		readonly ControlInfo configUI;
		readonly PropertyCollection window;

		public EffectRun(PropertyBasedEffect effect, Surface source, Rectangle selection)
		{
			this.effect = effect;
			this.source = source;
			this.selection = selection;
			ServiceContainer services = new ServiceContainer();
			services.AddService(typeof(IShellService), new ConsoleShellService());
			effect.Services = services;
			effect.EnvironmentParameters = new EffectEnvironmentParameters(source, new PdnRegion(selection));
			props = effect.CreatePropertyCollection();
			configUI = effect.CreateConfigUI(props);
			window = new PropertyCollection(new[]
			{
				new Property(ControlInfoPropertyNames.WindowTitle, effect.Name),
				new Property(ControlInfoPropertyNames.WindowHelpContent, null),
				new Property(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None)
			});
			effect.CustomizeConfigUIWindowProperties(window);
		}

		public string WindowTitle
		{
			get { return (string)window[ControlInfoPropertyNames.WindowTitle].Value; }
		}

		/// <summary>
		/// The dialog as text: its title, then each property's name, range, default and note.
		/// </summary>
		public string Dialog()
		{
			StringBuilder text = new StringBuilder("Dialog: " + WindowTitle + "\n");
			foreach (Int32Property property in props.OfType<Int32Property>())
			{
				text.AppendFormat("  {0}: {1} to {2}, default {3}\n", configUI.GetPropertyControlValue(property.Name, ControlInfoPropertyNames.DisplayName), property.MinValue, property.MaxValue, property.DefaultValue);
				object note = configUI.GetPropertyControlValue(property.Name, ControlInfoPropertyNames.Description);
				if (note != null) text.Append("  " + note.ToString().Replace("\n", "\n  ") + "\n");
			}
			return text.ToString();
		}

		/// <summary>
		/// Shows the host's window, opens the help first when asked, then sets the amount and renders
		/// the selection in tiles on a worker thread. Outside the selection the source stays.
		/// </summary>
		public Surface Render(int amount, bool help)
		{
			foreach (Int32Property property in props.OfType<Int32Property>())
				property.Value = amount;
			Surface dst = new Surface(source.Width, source.Height);
			dst.CopySurface(source);
			Exception failure = null;
			using (Form form = new Form { Text = WindowTitle })
			{
				form.Shown += (sender, e) =>
				{
					if (help && (WindowHelpContentType)window[ControlInfoPropertyNames.WindowHelpContentType].Value == WindowHelpContentType.CustomViaCallback)
					{
						MethodInfo callback = effect.GetType().GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						callback.Invoke(effect, new object[] { form, window[ControlInfoPropertyNames.WindowHelpContent].Value });
					}
					form.Activate();
					new Thread(() =>
					{
						// The effect's warning goes to the active form, so the work waits until the window is
						// (under X that takes a window manager), for five seconds at most.
						for (int wait = 0; wait < 100 && !(bool)form.Invoke(new Func<bool>(() => Form.ActiveForm == form)); wait++)
							Thread.Sleep(50);
						try
						{
							effect.SetRenderInfo(new PropertyBasedEffectConfigToken(props), new RenderArgs(dst), new RenderArgs(source));
							Rectangle[] tiles = Tiles(selection);
							for (int i = 0; i < tiles.Length; i++)
								effect.Render(tiles, i, 1);
						}
						catch (Exception ex)
						{
							failure = ex;
						}
						form.BeginInvoke(new Action(form.Close));
					}).Start();
				};
				Application.Run(form);
			}
			if (failure != null) throw new InvalidOperationException("The render failed.", failure);
			return dst;
		}

		/// <summary>
		/// Cuts the rectangle into up to four bands of whole rows.
		/// </summary>
		static Rectangle[] Tiles(Rectangle rect)
		{
			int band = Math.Max(1, (rect.Height + 3) / 4);
			List<Rectangle> tiles = new List<Rectangle>();
			for (int y = rect.Top; y < rect.Bottom; y += band)
				tiles.Add(new Rectangle(rect.Left, y, rect.Width, Math.Min(band, rect.Bottom - y)));
			return tiles.ToArray();
		}
	}

	public static class Host
	{
		const string Usage = "usage: StandInHost.exe PLUGIN.dll \"EFFECT NAME\" IN.png OUT.png AMOUNT [--select X,Y,W,H] [--help]";

		public static int Main(string[] args)
		{
			if (args.Length < 5)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			PropertyBasedEffect effect = Effects(Assembly.LoadFrom(args[0]), Console.Out).FirstOrDefault(e => e.Name == args[1]);
			if (effect == null)
			{
				Console.Error.WriteLine("No effect named \"" + args[1] + "\" in " + args[0]);
				return 2;
			}
			Surface source = Load(args[2]);
			Rectangle selection = source.Bounds;
			int select = Array.IndexOf(args, "--select");
			if (select > 0)
			{
				int[] xywh = args[select + 1].Split(',').Select(int.Parse).ToArray();
				selection = Rectangle.Intersect(source.Bounds, new Rectangle(xywh[0], xywh[1], xywh[2], xywh[3]));
			}
			EffectRun run = new EffectRun(effect, source, selection);
			Console.Write(run.Dialog());
			Save(run.Render(int.Parse(args[4]), args.Contains("--help")), args[3]);
			Console.WriteLine("Saved " + args[3]);
			return 0;
		}

		/// <summary>
		/// Creates each effect of the plug-in and writes its menu entry and about details to log.
		/// </summary>
		public static List<PropertyBasedEffect> Effects(Assembly plugin, TextWriter log)
		{
			List<PropertyBasedEffect> effects = new List<PropertyBasedEffect>();
			foreach (Type type in plugin.GetTypes().Where(t => typeof(PropertyBasedEffect).IsAssignableFrom(t) && !t.IsAbstract))
			{
				PropertyBasedEffect effect = (PropertyBasedEffect)Activator.CreateInstance(type);
				effects.Add(effect);
				log.WriteLine("Effects > {0} > {1} (icon {2} x {3})", effect.SubMenuName, effect.Name, effect.Image.Width, effect.Image.Height);
				PluginSupportInfoAttribute about = type.GetCustomAttribute<PluginSupportInfoAttribute>();
				if (about == null) continue;
				IPluginSupportInfo info = (IPluginSupportInfo)Activator.CreateInstance(about.PluginSupportInfoType);
				log.WriteLine("  About {0}: author {1}, {2}, version {3}, {4}", about.DisplayName, info.Author, info.Copyright, info.Version, info.WebsiteUri);
			}
			return effects;
		}

		public static Surface Load(string path)
		{
			using (Bitmap bitmap = new Bitmap(path))
			{
				Surface surface = new Surface(bitmap.Width, bitmap.Height);
				for (int y = 0; y < bitmap.Height; y++)
				{
					for (int x = 0; x < bitmap.Width; x++)
					{
						Color c = bitmap.GetPixel(x, y);
						surface[x, y] = new ColorBgra { B = c.B, G = c.G, R = c.R, A = c.A };
					}
				}
				return surface;
			}
		}

		public static void Save(Surface surface, string path)
		{
			using (Bitmap bitmap = new Bitmap(surface.Width, surface.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
			{
				for (int y = 0; y < surface.Height; y++)
				{
					for (int x = 0; x < surface.Width; x++)
					{
						ColorBgra c = surface[x, y];
						bitmap.SetPixel(x, y, Color.FromArgb(c.A, c.R, c.G, c.B));
					}
				}
				bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			}
		}
	}
}
