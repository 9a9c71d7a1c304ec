/*
 * Recycles Packet buffers. Spawn hands out the free packet whose capacity exceeds the request by
 * the least, or a new one, and records it as used; Despawn resets it and moves it back to the free
 * list. Requests and packets above UNPOOLABLE_SIZE bypass the pool entirely, being created fresh
 * and closed on return. The two lists are changed only under lockObj.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Melvezo 
{
    public class PacketPool
    {
        /// <summary>
        /// No packets are preallocated unless a count is passed to the constructor; reserved
        /// packets get DEFAULT_PACKET_CAPACITY each.
        /// </summary>
        private const int DEFAULT_CAPACITY = 0;
        private const int DEFAULT_PACKET_CAPACITY = 128;
        /// <summary>
        /// Capacities above this are never pooled, so large buffers are not kept in the free list.
        /// </summary>
        private const int UNPOOLABLE_SIZE = 8192;

        private object lockObj = new object();

        private List<Packet> freePackets = new List<Packet>();
        private List<Packet> usedPackets = new List<Packet>();

        public PacketPool(int defaultCapacity = DEFAULT_CAPACITY)
        {
            Reserve(defaultCapacity);
        }

        /// <summary>
        /// Counts cover pooled packets only; oversized packets from Spawn are never tracked.
        /// </summary>
        public int TotalCount { get { return FreeCount + UsedCount; } }
        public int FreeCount { get { return freePackets.Count; } }
        public int UsedCount { get { return usedPackets.Count; } }

        /// <summary>
        /// Sums packet capacities, the memory the free packets hold, not the bytes written into
        /// them.
        /// </summary>
        public long FreeByteSize
        {
            get
            {
                long size = 0;

                for (int i = 0; i < freePackets.Count; i++)
                    size += freePackets[i].Capacity;

                return size;
            }
        }

        public long UsedByteSize
        {
            get
            {
                long size = 0;

                for (int i = 0; i < usedPackets.Count; i++)
                    size += usedPackets[i].Capacity;

                return size;
            }
        }

        /// <summary>
        /// Example: with free packets of capacity 128 and 256, a request for 100 takes the 128 one
        /// (28 spare) and a request for 128 takes the 256 one, since an exact fit is not accepted.
        /// A new packet is created only when no free one is larger than the request, and either way
        /// it joins usedPackets.
        /// </summary>
        public Packet Spawn(int capacity = DEFAULT_PACKET_CAPACITY)
        {
            if (capacity > UNPOOLABLE_SIZE)
            {
                return new Packet(capacity);
            }

            lock (lockObj)
            {
                Packet packet = FetchPacket(capacity);

                if (packet == null)
                    packet = new Packet(capacity);

                usedPackets.Add(packet);

                return packet;
            }
        }

        /// <summary>
        /// Only packets recorded in usedPackets return to the free list; anything else is logged
        /// and left untouched, which also catches a packet despawned twice.
        /// </summary>
        public void Despawn(Packet packet)
        {
            if (packet.Capacity > UNPOOLABLE_SIZE)
            {
                packet.Close();
                return;
            }

            lock (lockObj)
            {
                if (!usedPackets.Remove(packet))
                {
                    Debug.LogError("PacketPool.Despawn(): The packet is not from this pool");
                    return;
                }

                packet.Reset();

                freePackets.Add(packet);
            }
        }

        /// <summary>
        /// Same rules as the single Despawn under one lock acquisition; the caller's list is
        /// cleared afterwards, including entries that were rejected.
        /// </summary>
        public void Despawn(List<Packet> packets)
        {
            lock (lockObj)
            {
                for (int i = 0; i < packets.Count; i++)
                {
                    Packet packet = packets[i];

                    if (packet.Capacity > UNPOOLABLE_SIZE)
                    {
                        packet.Close();
                        continue;
                    }

                    if (!usedPackets.Remove(packet))
                    {
                        Debug.LogError("PacketPool.Despawn(): The packet is not from this pool");
                        continue;
                    }

                    packet.Reset();
                    freePackets.Add(packet);
                }
            }

            packets.Clear();
        }


        /// <summary>
        /// Drops all references without closing or resetting them; packets still held by callers
        /// are then logged as foreign when despawned.
        /// </summary>
        public void Clear()
        {
            lock (lockObj)
            {
                freePackets.Clear();
                usedPackets.Clear();
            }
        }

        /// <summary>
        /// Tops the free list up to count packets; a count at or below the current free count adds
        /// nothing.
        /// </summary>
        private void Reserve(int count)
        {
            lock (lockObj)
            {
                if (freePackets.Count >= count)
                    return;

                int remainNum = count - freePackets.Count;

                for (int i = 0; i < remainNum; i++)
                    freePackets.Add(new Packet(DEFAULT_PACKET_CAPACITY));
            }
        }

        /// <summary>
        /// Returns the free packet with the smallest capacity, the first one on ties, or null when
        /// none are free; the list is left unchanged.
        /// </summary>
        private Packet FindMinimumPacket()
        {
            Packet minPacket = null;
            long minimum = long.MaxValue;

            for (int i = 0; i < freePackets.Count; i++)
            {
                Packet p = freePackets[i];

                if (p.Capacity < minimum)
                {
                    minimum = p.Capacity;
                    minPacket = p;
                }
            }

            return minPacket;
        }

        /// <summary>
        /// Best-fit search over free packets with capacity strictly greater than requiredCapacity,
        /// keeping the first on ties; the caller must hold lockObj, and null is returned when no
        /// packet qualifies.
        /// </summary>
        private Packet FetchPacket(int requiredCapacity)
        {
            int minIndex = -1;
            long minimum = long.MaxValue;

            for (int i = 0; i < freePackets.Count; i++)
            {
                Packet p = freePackets[i];

                if (requiredCapacity < p.Capacity)
                {
                    long remain = p.Capacity - requiredCapacity;

                    if (remain < minimum)
                    {
                        minimum = remain;
                        minIndex = i;
                    }
                }
            }

            if (minIndex != -1)
            {
                Packet p = freePackets[minIndex];
                freePackets.SwitchingRemoveAt(minIndex);
                return p;
            }

            return null;
        }
    }
}
