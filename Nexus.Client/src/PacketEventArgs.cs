namespace Nexus.Client {

    using System;

    /// <summary>
    ///   EventArgs class passed to the data receive event.
    /// </summary>
    public class PacketEventArgs : EventArgs {

        /// <summary>
        /// Size, not the array length, marks the valid bytes.
        /// </summary>
        private readonly byte[] _data;
        private readonly int _size;

        /// <summary>
        ///   Creates a new instance of this eventargs class.
        /// </summary>
        /// <param name="data">Data that was received.</param>
        /// <param name="size">Number of bytes in data.</param>
        public PacketEventArgs(byte[] data, int size) {
            this._data = data;
            this._size = size;
        }

        /// <summary>
        /// The array is returned as stored, not copied; only the first Size bytes hold received
        /// data, so readers must bound reads by Size rather than Payload.Length.
        /// </summary>
        public byte[] Payload {
            get { return this._data; }
        }

        public int Size {
            get { return this._size; }
        }

    }
}
