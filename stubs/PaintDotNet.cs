// Stand-in for the PaintDotNet plug-in API of the host program, which is on no machine here and in
// no registry. It holds only the types and members that src/SeamCarving.cs and the stand-in host
// call, written from those callers. It is not the product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PaintDotNet
{
	public struct ColorBgra
	{
		public byte B, G, R, A;

		public static ColorBgra Transparent
		{
			get { return new ColorBgra(); }
		}
	}

	/// <summary>
	/// A width x height grid of pixels, indexed [x, y].
	/// </summary>
	public class Surface
	{
		readonly ColorBgra[] pixels;

		public Surface(int width, int height)
		{
			Width = width;
			Height = height;
			pixels = new ColorBgra[width * height];
		}

		public int Width { get; }
		public int Height { get; }
		public Rectangle Bounds
		{
			get { return new Rectangle(0, 0, Width, Height); }
		}

		/// <summary>
		/// Indexes the flat array as y * Width + x with no bounds check, so an x past a row's end
		/// reads the next row; Paint.NET's Surface throws for coordinates outside it.
		/// </summary>
		public ColorBgra this[int x, int y]
		{
			get { return pixels[y * Width + x]; }
			set { pixels[y * Width + x] = value; }
		}

		public void CopySurface(Surface source)
		{
			CopySurface(source, Point.Empty, source.Bounds);
		}

		/// <summary>
		/// Copies sourceRoi of source to dstOffset here, clipped to both surfaces.
		/// </summary>
		public void CopySurface(Surface source, Point dstOffset, Rectangle sourceRoi)
		{
			sourceRoi.Intersect(source.Bounds);
			for (int y = 0; y < sourceRoi.Height; y++)
			{
				for (int x = 0; x < sourceRoi.Width; x++)
				{
					if (Bounds.Contains(dstOffset.X + x, dstOffset.Y + y))
						this[dstOffset.X + x, dstOffset.Y + y] = source[sourceRoi.X + x, sourceRoi.Y + y];
				}
			}
		}
	}

	public class RenderArgs
	{
		public RenderArgs(Surface surface)
		{
			Surface = surface;
		}

		public Surface Surface { get; }
		public Rectangle Bounds
		{
			get { return Surface.Bounds; }
		}
	}

	/// <summary>
	/// A region made of rectangles, which are its scans.
	/// </summary>
	public class PdnRegion
	{
		readonly Rectangle[] scans;

		public PdnRegion(params Rectangle[] scans)
		{
			this.scans = scans;
		}

		public Rectangle[] GetRegionScans()
		{
			return (Rectangle[])scans.Clone();
		}
	}

	public interface IPluginSupportInfo
	{
		string Author { get; }
		string Copyright { get; }
		string DisplayName { get; }
		Version Version { get; }
		Uri WebsiteUri { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class PluginSupportInfoAttribute : Attribute
	{
		public PluginSupportInfoAttribute(Type pluginSupportInfoType)
		{
			PluginSupportInfoType = pluginSupportInfoType;
		}

		public Type PluginSupportInfoType { get; }
		public string DisplayName { get; set; }
	}

	public static class SubmenuNames
	{
		public const string Photo = "Photo";
	}

	public static class ServiceProviderExtensions
	{
		public static T GetService<T>(this IServiceProvider services)
		{
			return (T)services.GetService(typeof(T));
		}
	}
}

namespace PaintDotNet.AppModel
{
	public interface IShellService
	{
		void LaunchUrl(IWin32Window owner, string url);
	}
}

namespace PaintDotNet.PropertySystem
{
	public class Property
	{
		public Property(object name, object value)
		{
			Name = name;
			Value = value;
		}

		public object Name { get; }
		public object Value { get; set; }
	}

	public class Int32Property : Property
	{
		public Int32Property(object name, int defaultValue, int minValue, int maxValue)
			: base(name, defaultValue)
		{
			DefaultValue = defaultValue;
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public int DefaultValue { get; }
		public int MinValue { get; }
		public int MaxValue { get; }

		/// <summary>
		/// Any int is stored here, even outside MinValue to MaxValue; Paint.NET's Int32Property
		/// rejects a value out of its range.
		/// </summary>
		public new int Value
		{
			get { return (int)base.Value; }
			set { base.Value = value; }
		}
	}

	public class PropertyCollection : IEnumerable<Property>
	{
		readonly List<Property> properties;

		public PropertyCollection(IEnumerable<Property> properties)
		{
			this.properties = properties.ToList();
		}

		public Property this[object name]
		{
			get { return properties.First(p => p.Name.Equals(name)); }
		}

		public IEnumerator<Property> GetEnumerator()
		{
			return properties.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

namespace PaintDotNet.IndirectUI
{
	public enum ControlInfoPropertyNames
	{
		DisplayName,
		Description,
		WindowTitle,
		WindowHelpContent,
		WindowHelpContentType
	}

	public enum WindowHelpContentType
	{
		None,
		CustomViaCallback
	}

	/// <summary>
	/// What the dialog shows for each property, by property name and ControlInfoPropertyNames.
	/// </summary>
	public class ControlInfo
	{
		readonly Dictionary<Tuple<object, ControlInfoPropertyNames>, object> values = new Dictionary<Tuple<object, ControlInfoPropertyNames>, object>();

		public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object value)
		{
			values[Tuple.Create(propertyName, controlPropertyName)] = value;
		}

		public object GetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName)
		{
			object value;
			return values.TryGetValue(Tuple.Create(propertyName, controlPropertyName), out value) ? value : null;
		}
	}
}

namespace PaintDotNet.Effects
{
	using PaintDotNet.IndirectUI;
	using PaintDotNet.PropertySystem;

	[Flags]
	public enum EffectFlags : long
	{
		Configurable = 1
	}

	public class EffectOptions
	{
		public EffectFlags Flags { get; set; }
	}

	public class EffectEnvironmentParameters
	{
		readonly PdnRegion selection;

		public EffectEnvironmentParameters(Surface sourceSurface, PdnRegion selection)
		{
			SourceSurface = sourceSurface;
			this.selection = selection;
		}

		public Surface SourceSurface { get; }

		public Rectangle SelectionBounds
		{
			get { return selection.GetRegionScans().Aggregate(Rectangle.Union); }
		}

		public PdnRegion GetSelectionAsPdnRegion()
		{
			return selection;
		}
	}

	/// <summary>
	/// The values that the host set in the effect's properties.
	/// </summary>
	public class PropertyBasedEffectConfigToken
	{
		readonly PropertyCollection properties;

		public PropertyBasedEffectConfigToken(PropertyCollection properties)
		{
			this.properties = properties;
		}

		public T GetProperty<T>(object propertyName) where T : Property
		{
			return (T)properties[propertyName];
		}
	}

	/// <summary>
	/// The host calls the public members in this order: CreatePropertyCollection, CreateConfigUI,
	/// CustomizeConfigUIWindowProperties, SetRenderInfo, then Render for each batch of tiles.
	/// </summary>
	public abstract class PropertyBasedEffect
	{
		/// <summary>
		/// options is ignored in this stub, while Paint.NET's effect keeps its flags.
		/// </summary>
		protected PropertyBasedEffect(string name, Image image, string subMenuName, EffectOptions options)
		{
			Name = name;
			Image = image;
			SubMenuName = subMenuName;
		}

		public string Name { get; }
		public Image Image { get; }
		public string SubMenuName { get; }

		public IServiceProvider Services { get; set; }
		public EffectEnvironmentParameters EnvironmentParameters { get; set; }
		/// <summary>
		/// Never set, so always false in this stub; in Paint.NET it becomes true when the user
		/// cancels the render.
		/// </summary>
		public bool IsCancelRequested { get; }
		protected RenderArgs DstArgs { get; private set; }
		protected RenderArgs SrcArgs { get; private set; }

		public PropertyCollection CreatePropertyCollection()
		{
			return OnCreatePropertyCollection();
		}

		public ControlInfo CreateConfigUI(PropertyCollection props)
		{
			return OnCreateConfigUI(props);
		}

		public void CustomizeConfigUIWindowProperties(PropertyCollection props)
		{
			OnCustomizeConfigUIWindowProperties(props);
		}

		public void SetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
		{
			DstArgs = dstArgs;
			SrcArgs = srcArgs;
			OnSetRenderInfo(token, dstArgs, srcArgs);
		}

		public void Render(Rectangle[] rois, int startIndex, int length)
		{
			OnRender(rois, startIndex, length);
		}

		/// <summary>
		/// Each property is shown under its own name until the effect sets another.
		/// </summary>
		public static ControlInfo CreateDefaultConfigUI(PropertyCollection props)
		{
			ControlInfo configUI = new ControlInfo();
			foreach (Property property in props)
				configUI.SetPropertyControlValue(property.Name, ControlInfoPropertyNames.DisplayName, property.Name.ToString());
			return configUI;
		}

		protected abstract PropertyCollection OnCreatePropertyCollection();

		protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props)
		{
			return CreateDefaultConfigUI(props);
		}

		protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
		{
		}

		protected virtual void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
		{
		}

		protected abstract void OnRender(Rectangle[] rois, int startIndex, int length);
	}
}
