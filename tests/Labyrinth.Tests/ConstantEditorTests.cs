using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Labyrinth.Tests {
    // The game's constant editor: its grid writes an edited value into its constant, and Revert puts the defaults back.
    public class ConstantEditorTests {
        static T Field<T> (ConstantEditor editor, string name) {
            return (T)typeof(ConstantEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
        }

        [Fact]
        public void EditThenRevertAConstant () {
            var editor = TestGame.Game.ConstantEditor;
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
    }
}
