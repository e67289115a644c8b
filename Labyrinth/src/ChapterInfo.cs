using LabyrinthModel;

namespace Labyrinth {
    /// <summary>
    /// One entry of the chapter selector: the text it shows and the level the chapter starts in.
    /// </summary>
    public class ChapterInfo {
        public ExtendedString Description;
        public string LevelFilename;
    }
}
