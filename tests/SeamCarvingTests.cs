/*
 * Tests the plug-in's two seam-carving effects by driving them through the host's EffectRun and
 * Host code. Open finds an effect by name and pairs it with a source surface and selection. Render
 * runs it while an Application.Idle handler closes each warning box or help window that appears
 * and records its text. Each test then compares the result's pixels and the recorded text with
 * expected values, mostly on images built from the Striped pattern. The assembly attribute below
 * runs the tests one at a time, since they share Application.OpenForms and one of them swaps
 * Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.StandIn;
using SeamCarvingEffect;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeamCarvingEffect.Tests
{
	public class SeamCarvingTests
	{
		const string Vertical = "Seam Carving - Vertical";
		const string Horizontal = "Seam Carving - Horizontal";
		static readonly ColorBgra Black = new ColorBgra { A = 255 };
		static readonly ColorBgra White = new ColorBgra { B = 255, G = 255, R = 255, A = 255 };
		static readonly ColorBgra Grey = new ColorBgra { B = 100, G = 100, R = 100, A = 255 };

		static EffectRun Open(string effectName, Surface source, Rectangle? selection = null)
		{
			// Host.Effects creates every effect in the assembly, and Single throws unless exactly
			// one has this name; TextWriter.Null drops the menu log.
			PropertyBasedEffect effect = Host.Effects(typeof(SeamCarvingEffectPlugin).Assembly, TextWriter.Null).Single(e => e.Name == effectName);
			return new EffectRun(effect, source, selection ?? source.Bounds);
		}

		/// <summary>
		/// Renders as the host does and answers each box it shows, giving back what they said.
		/// Unless inFront, the host's window is hidden, so the application is not the active one.
		/// </summary>
		static Surface Render(EffectRun run, int amount, List<string> shown, bool help = false, bool inFront = true)
		{
			// Idle fires again and again while a form stays open, so answered makes sure each form
			// is handled once: Add returns false for a form already seen, and Where skips it.
			// ToList takes a snapshot first, because closing a form changes OpenForms.
			HashSet<Form> answered = new HashSet<Form>();
			EventHandler answer = (sender, e) =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && answered.Add(f)).ToList())
				{
					if (form.Text == "Warning")
					{
						shown.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
						form.Close();
					}
					else if (form.Text.EndsWith(" - Help"))
					{
						RichTextBox text = form.Controls.OfType<RichTextBox>().Single();
						shown.Add(form.Text + ": " + text.Text);
						string link = text.Text.Split().Single(word => word.StartsWith("https://"));
						typeof(RichTextBox).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(text, new object[] { new LinkClickedEventArgs(link) });
						// Pressing OK closes the help window; the host's render thread starts only
						// after this handler returns.
						form.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
					}
				}
			};
			Application.Idle += answer;
			// Posted before the host's window opens, so it is hidden before the render can find it active.
			if (!inFront)
				new WindowsFormsSynchronizationContext().Post(_ => Application.OpenForms.Cast<Form>().Single(f => f.Text == run.WindowTitle).Hide(), null);
			try
			{
				return run.Render(amount, help);
			}
			finally
			{
				// Unhooking in finally, even when Render throws, keeps this handler from answering
				// the forms of later tests.
				Application.Idle -= answer;
			}
		}

		static Surface Image(int width, int height, Func<int, int, ColorBgra> pixel)
		{
			Surface surface = new Surface(width, height);
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					surface[x, y] = pixel(x, y);
			return surface;
		}

		/// <summary>
		/// Columns 1 (black) and 3 (white) are the two seams of no cost; every other pixel differs.
		/// </summary>
		static ColorBgra Striped(int x, int y)
		{
			// R = 20 + 40x gives 20, 100, 180 and 220 at columns 0, 2, 4 and 5, so neighbours
			// differ. G = 20 + 60y wraps modulo 256 in the default unchecked context: rows 4 and 5
			// get 4 and 64.
			return x == 1 ? Black : x == 3 ? White : new ColorBgra { R = (byte)(20 + 40 * x), G = (byte)(20 + 60 * y), B = 100, A = 255 };
		}

		static void AssertPixels(Surface expected, Surface actual)
		{
			for (int y = 0; y < expected.Height; y++)
				for (int x = 0; x < expected.Width; x++)
					Assert.Equal(expected[x, y], actual[x, y]);
		}

		[Fact]
		public void VerticalCarvingRemovesTheCheapestSeamsAndLeavesAStripAtTheRight()
		{
			List<string> shown = new List<string>();
			Surface result = Render(Open(Vertical, Image(6, 3, Striped)), 2, shown);

			// Removing columns 1 and 3 shifts columns 0, 2, 4 and 5 left into columns 0 to 3. The
			// two freed columns at the right must be ColorBgra.Transparent, all four channels
			// zero, which differs from Black only in alpha.
			int[] kept = { 0, 2, 4, 5 };
			AssertPixels(Image(6, 3, (x, y) => x < 4 ? Striped(kept[x], y) : ColorBgra.Transparent), result);
			Assert.Empty(shown);
		}

		[Fact]
		public void HorizontalCarvingRemovesTheCheapestSeamsAndLeavesAStripAtTheBottom()
		{
			List<string> shown = new List<string>();
			// Striped(y, x) turns the vertical picture on its side, so the no-cost seams are rows
			// 1 and 3.
			Surface result = Render(Open(Horizontal, Image(3, 6, (x, y) => Striped(y, x))), 2, shown);

			int[] kept = { 0, 2, 4, 5 };
			AssertPixels(Image(3, 6, (x, y) => y < 4 ? Striped(kept[y], x) : ColorBgra.Transparent), result);
			Assert.Empty(shown);
		}

		[Theory]
		[InlineData(Vertical)]
		[InlineData(Horizontal)]
		public void AmountZeroGivesAnUnchangedCopy(string effectName)
		{
			List<string> shown = new List<string>();
			Surface source = Image(6, 6, Striped);
			// With amount 0 the result must equal the source pixel for pixel, and no box may
			// appear.
			AssertPixels(source, Render(Open(effectName, source), 0, shown));
			Assert.Empty(shown);
		}

		/// <summary>
		/// Across the seams, line 2 is transparent but for the pixels at 1 and 2 along it, which let
		/// two seams through.
		/// </summary>
		[Theory]
		[InlineData(Vertical, false, true, "There are no unprotected paths through your photograph.\nYou may need to trim excess transparent areas before trying again.")]
		[InlineData(Horizontal, false, true, "There are no unprotected paths through your photograph.\nYou may need to trim excess transparent areas before trying again.")]
		[InlineData(Vertical, true, true, "The maximum safe paths through your photograph have been cut.\nTotal number of seams cut: 2")]
		[InlineData(Horizontal, true, true, "The maximum safe paths through your photograph have been cut.\nTotal number of seams cut: 2")]
		[InlineData(Vertical, false, false, "There are no unprotected paths through your photograph.\nYou may need to trim excess transparent areas before trying again.")]
		[InlineData(Horizontal, true, false, "The maximum safe paths through your photograph have been cut.\nTotal number of seams cut: 2")]
		public void CarvingThatStopsShortWarnsOnce(string effectName, bool gap, bool inFront, string warning)
		{
			Func<int, int, ColorBgra> pixel = (along, across) => across == 2 && !(gap && along >= 1 && along <= 2) ? ColorBgra.Transparent : Grey;
			// The horizontal image swaps the axes, so across is the column and seams run left to
			// right through column 2.
			Surface source = effectName == Vertical ? Image(6, 4, pixel) : Image(4, 6, (x, y) => pixel(y, x));
			List<string> shown = new List<string>();
			// Five seams are asked for, but at most two can pass the line, so carving stops short.
			// shown must then hold exactly one message, so a second box fails the test. The rows
			// with inFront false expect the same warning while the host's window is hidden.
			Render(Open(effectName, source), 5, shown, inFront: inFront);

			Assert.Equal(new[] { warning }, shown);
		}

		[Theory]
		[InlineData(Vertical, "ElvoZa's Vertical Seam Carving v5.2")]
		[InlineData(Horizontal, "ElvoZa's Horizontal Seam Carving v5.2")]
		public void DialogOffersTheAmountWithTheNoteForSelectionOrSize(string effectName, string title)
		{
			string amount = "Dialog: " + title + "\n  Amount to cut: 0 to 200, default 1\n";
			string large = "  Please be patient. This will take a while.\n";
			// Sizes traced: 800 x 700 gives no note, 900 x 700 the somewhat-large note, 1100 x 601
			// the very-large note. The last case selects one row fewer than the 1100 x 700 image
			// and expects only the selection note. Dialog indents each line of a note, hence the
			// two spaces after each newline.
			Assert.Equal(amount, Open(effectName, Image(800, 700, Striped)).Dialog());
			Assert.Equal(amount + "  Note: Your image is somewhat large.\n" + large, Open(effectName, Image(900, 700, Striped)).Dialog());
			Assert.Equal(amount + "  Note: Your image is VERY large.\n" + large, Open(effectName, Image(1100, 601, Striped)).Dialog());
			Assert.Equal(amount + "  Note: This effect is not designed to work with selections.\n  Press Ctrl-D to deselect before running this effect.\n", Open(effectName, Image(1100, 700, Striped), new Rectangle(0, 0, 1100, 699)).Dialog());
		}

		[Theory]
		[InlineData(Vertical)]
		[InlineData(Horizontal)]
		public void HelpButtonShowsTheEmbeddedHelpWhoseLinkGoesToTheShell(string effectName)
		{
			List<string> shown = new List<string>();
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// Console.Out is swapped to catch the line that ConsoleShellService prints for
			// LaunchUrl; finally restores it even when Render throws.
			Console.SetOut(output);
			try
			{
				Render(Open(effectName, Image(4, 4, Striped)), 0, shown, help: true);
			}
			finally
			{
				Console.SetOut(console);
			}

			Assert.StartsWith(effectName + " - Help: Seam Carving", Assert.Single(shown));
			Assert.Contains("Amount to cut: how many seams to remove, from 0 to 200", shown[0]);
			// The output must be exactly one line: the link clicked in the help reaches the shell
			// service with the plug-in's WebsiteUri.
			Assert.Equal("LaunchUrl: " + new PluginSupportInfo().WebsiteUri + Environment.NewLine, output.ToString());
		}

		[Fact]
		public void HostListsBothEffectsUnderPhotoWithTheirAboutDetails()
		{
			StringWriter log = new StringWriter();
			Host.Effects(typeof(SeamCarvingEffectPlugin).Assembly, log);

			// Matches the about line that Host.Effects writes; Version prints all four parts, as
			// in 5.2.0.0. The trailing empty string makes Join end with a newline, as WriteLine
			// does after each line.
			string about = ": author ElvoZa, Copyright © ElvoZa, version 5.2.0.0, https://www.plugin-author.example/pdn";
			Assert.Equal(string.Join(Environment.NewLine,
				"Effects > Photo > " + Vertical + " (icon 16 x 16)", "  About " + Vertical + about,
				"Effects > Photo > " + Horizontal + " (icon 16 x 16)", "  About " + Horizontal + about, ""), log.ToString());
		}
	}
}
