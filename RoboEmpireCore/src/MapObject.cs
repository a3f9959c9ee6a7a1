/*
 * Base class for anything placed on the map. It takes a unique index from GameCore when
 * constructed, stores its cell position, and derives the containing sector. PosSet keeps the
 * subclass's sector registration in step with the position by removing the object from the old
 * sector before adding it to the new one. Dispose runs once: it unregisters the object from its
 * sector, then removes it from its main collection.
 */
using System;

namespace Robo
{
    public abstract class MapObject : IDisposable
    {
        protected GameCore gc;
        int uniqueIndex;
        /// <summary>
        /// Souřadnice v mapě
        /// </summary>
        public int PosX;
        /// <summary>
        /// Souřadnice v mapě
        /// </summary>
        public int PosY;
        /// <summary>
        /// Index sektoru na x ose
        /// </summary>
        public int PosSectorX;
        /// <summary>
        /// Index sektoru na y ose
        /// </summary>
        public int PosSectorY;
        protected bool IsRegisteredInSectors = false;
        /// <summary>
        /// Jednorázové použití, po zavolání Dispose vše skončilo
        /// </summary>
        bool IsDisposed = false;

        public MapObject(GameCore gc)
        {
            this.gc = gc;
            // Each construction uses up one index, because reading GetUniqueIndex increments the
            // counter.
            this.uniqueIndex = gc.GetUniqueIndex;
        }

        public int UniqueIndex
        {
            get { return this.uniqueIndex; }
        }

        public void PosSet(int x, int y)
        {
            // The unchanged position returns early so the object is not removed and re-added to
            // the same sector.
            if (this.PosX == x && this.PosY == y) return;
            if (this.IsRegisteredInSectors) SectorRemove(PosSectorX, PosSectorY);
            this.PosX = x;
            this.PosY = y;
            // Integer division: cell 45 with SectorSize 20 lies in sector 2.
            PosSectorX = PosX / GameMap.SectorSize;
            PosSectorY = PosY / GameMap.SectorSize;
            SectorRegister(PosSectorX, PosSectorY);
            IsRegisteredInSectors = true;
        }
        protected abstract void SectorRegister(int SectorX, int SectorY);
        protected abstract void SectorRemove(int SectorX, int SectorY);
        protected abstract void RemoveFromMainCollection();

        public virtual void Dispose()
        {
            // The flag makes repeated Dispose calls harmless; GameCore disposes finished objects
            // every frame.
            if (IsDisposed) return;
            IsDisposed = true;
            if (IsRegisteredInSectors) SectorRemove(PosSectorX, PosSectorY);
            RemoveFromMainCollection();
        }
    }
}
