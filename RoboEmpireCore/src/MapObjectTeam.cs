/*
 * Extends MapObject with a team number, set once in the constructor and exposed read-only.
 */
namespace Robo
{
    public abstract class MapObjectTeam : MapObject
    {
        protected byte pTeam = 255;

        public MapObjectTeam(GameCore gc, byte team)
            : base(gc)
        {
            this.pTeam = team;
        }

        public byte Team
        {
            get { return this.pTeam; }
        }

    }
}
