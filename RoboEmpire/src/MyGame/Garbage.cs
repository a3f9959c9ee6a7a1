namespace RoboEmpire {
    // a piece of garbage lying on the map: position and the mesh of the garbage model to draw
    public struct Garbage {
        /// <summary>
        /// y is drawn along world Z; type indexes the garbage model's meshes.
        /// </summary>
        public float x, y;
        public int type;

        public Garbage(float x, float y, int type) {
            this.x = x;
            this.y = y;
            this.type = type;
        }
    }
}
