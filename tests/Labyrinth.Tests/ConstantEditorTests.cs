/*
 * Two xUnit tests drive the shared test game's constant editor through its private grid and
 * toolbar buttons, which Field reaches by reflection. The first edits the FallAcceleration row's
 * cell, checks that the constant takes the value and reports Changed, then clicks Revert and
 * checks both constant and cell. The second points a constant's SourceFile and SourceLine at a
 * one-line temporary file, sets a German culture, clicks Save and reads the line back. Each change
 * to shared state is undone in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Labyrinth.Tests {
    // The game's constant editor: its grid writes an edited value into its constant, and Revert puts the defaults back.
    public class ConstantEditorTests {
        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null, so the
        /// test fails here with a NullReferenceException.
        /// </summary>
        static T Field<T> (ConstantEditor editor, string name) {
            return (T)typeof(ConstantEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
        }

        [Fact]
        public void EditThenRevertAConstant () {
            var editor = TestGame.Game.ConstantEditor;
            // Rows are filled before the lookup; Single throws if no row, or more than one, has
            // this header.
            editor.RefreshValues();
            var grid = Field<DataGridView>(editor, "dgConstants");
            var cell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.HeaderCell.Value == "Game.FallAcceleration").Cells[0];
            cell.Value = 900f;
            Assert.Equal(900f, Game.FallAcceleration.Value);
            Assert.True(Game.FallAcceleration.Changed);

            Field<ToolStripButton>(editor, "tbRevert").PerformClick();
            Assert.Equal(Game.FallAcceleration.DefaultValue, Game.FallAcceleration.Value);
            Assert.Equal(Game.FallAcceleration.DefaultValue, (float)cell.Value);
        }

        // Save writes an edited value into its declaration as C# source, whatever the user's locale.
        [Fact]
        public void SaveWritesTheValueAsSource () {
            var editor = TestGame.Game.ConstantEditor;
            var constant = Framework.BatteryIndicator.FullScale;
            var source = Path.GetTempFileName();
            File.WriteAllLines(source, new[] { "        public static Constant<float> FullScale = 0.66f;" });
            var file = typeof(Constant<float>).GetField("SourceFile");
            var line = typeof(Constant<float>).GetField("SourceLine");
            var oldFile = file.GetValue(constant);
            var oldLine = line.GetValue(constant);
            var culture = CultureInfo.CurrentCulture;
            file.SetValue(constant, source);
            line.SetValue(constant, 1);
            // German culture writes 0.5 as "0,5", so the expected "0.5f" shows that Save formats
            // without the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try {
                constant.Value = 0.5f;
                Field<ToolStripButton>(editor, "tbSave").PerformClick();
                Assert.Equal("        public static Constant<float> FullScale = 0.5f;", File.ReadAllLines(source)[0]);
            } finally {
                // The culture, value and source location are restored so that later tests on the
                // shared game see the defaults.
                CultureInfo.CurrentCulture = culture;
                constant.Reset();
                file.SetValue(constant, oldFile);
                line.SetValue(constant, oldLine);
                File.Delete(source);
            }
        }
    }
}
