/*
 * Tracks experience: each gain raises both the total and the unspent amounts.
 */
namespace Labyrinth {
    public class PlayerState {
        public int TotalExperience;
        public int UnspentExperience;

        public void AddExperience (int amount) {
            TotalExperience += amount;
            UnspentExperience += amount;
        }
    }
}
