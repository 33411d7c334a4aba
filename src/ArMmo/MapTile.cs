/*
 * Decodes a protobuf-encoded vector tile into features with string tags and integer geometry
 * paths. It also converts between latitude/longitude and fractional Web Mercator tile coordinates,
 * and measures great-circle distance. Decode walks the top-level fields and hands each layer
 * message to Layer. Layer keeps only a fixed set of layer names and appends their features to the
 * tile's shared list. All reads go through the nested Reader, which throws FormatException on
 * truncated or malformed input, so a bad tile aborts the whole Decode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ArMmo
{
    // Decoded vector tile. Geometry is kept as tile-local coordinates.
    public sealed class MapTile
    {
        public int x, y, z;
        public readonly List<Feature> features = new List<Feature>();

        public sealed class Feature
        {
            public string layer;
            public int type;       // 1 point, 2 line, 3 polygon
            /// <summary>
            /// Path coordinates are in units where extent spans one tile; 4096 is used when the
            /// layer gives none.
            /// </summary>
            public int extent;
            public readonly List<List<Vector2>> paths = new List<List<Vector2>>();
            public readonly Dictionary<string, string> tags = new Dictionary<string, string>();
            /// <summary>
            /// A missing tag yields "" rather than null.
            /// </summary>
            public string Tag(string name) => tags.TryGetValue(name, out string value) ? value : "";
        }

        public static MapTile Decode(byte[] bytes, int x, int y, int z)
        {
            var t = new MapTile { x = x, y = y, z = z };
            Reader root = new Reader(bytes);
            while (root.More)
            {
                int tag = (int)root.Var();
                // A tag is the field number shifted left by 3, ORed with the wire type. 26 is
                // field 3, length-delimited, which holds a layer; anything else is skipped by wire
                // type.
                if (tag == 26) t.Layer(root.Bytes()); else root.Skip(tag & 7);
            }
            return t;
        }

        void Layer(byte[] bytes)
        {
            Reader l = new Reader(bytes);
            string name = "";
            int extent = 4096;
            List<string> keys = new List<string>(), values = new List<string>();
            // Features are buffered raw because their tag indexes point into the key and value
            // tables, which may come after them in the message.
            List<byte[]> rawFeatures = new List<byte[]>();
            while (l.More)
            {
                int tag = (int)l.Var();
                switch (tag)
                {
                    case 10: name = Encoding.UTF8.GetString(l.Bytes()); break;
                    case 18: rawFeatures.Add(l.Bytes()); break;
                    case 26: keys.Add(Encoding.UTF8.GetString(l.Bytes())); break;
                    case 34:
                        Reader v = new Reader(l.Bytes());
                        string value = "";
                        // A string field (tag 10) is taken as is, any varint field becomes decimal
                        // text, and other types leave "". The value is appended regardless, so
                        // indexes stay aligned with the table.
                        while (v.More) { int vt = (int)v.Var(); if (vt == 10) value = Encoding.UTF8.GetString(v.Bytes()); else if ((vt & 7) == 0) value = v.Var().ToString(); else v.Skip(vt & 7); }
                        values.Add(value); break;
                    // checked makes an extent too large for int throw OverflowException.
                    case 40: extent = checked((int)l.Var()); break;
                    default: l.Skip(tag & 7); break;
                }
            }
            if (extent <= 0 || name != "transportation" && name != "water" && name != "waterway" && name != "landcover" && name != "landuse" && name != "park" && name != "building" && name != "place") return;
            foreach (byte[] raw in rawFeatures)
            {
                Feature f = new Feature { layer = name, extent = extent };
                Reader r = new Reader(raw);
                byte[] geometry = null;
                while (r.More)
                {
                    int tag = (int)r.Var();
                    // Tags come packed as alternating key-index and value-index pairs.
                    // Out-of-range pairs are dropped, and a repeated key keeps its last value.
                    if (tag == 18) { Reader t = new Reader(r.Bytes()); while (t.More) { int ai = (int)t.Var(), vi = (int)t.Var(); if (ai < keys.Count && vi < values.Count) f.tags[keys[ai]] = values[vi]; } }
                    else if (tag == 24) f.type = (int)r.Var(); else if (tag == 34) geometry = r.Bytes(); else r.Skip(tag & 7);
                }
                if (geometry == null) continue;
                // The px/py cursor carries across the whole feature, because every point is a
                // delta from the previous one, even after a MoveTo.
                Reader g = new Reader(geometry); int px = 0, py = 0; List<Vector2> path = null;
                while (g.More)
                {
                    // The low 3 bits give the command (1 MoveTo, 2 LineTo, 7 ClosePath) and the
                    // rest give the repeat count; for example, 9 is one MoveTo.
                    uint command = (uint)g.Var(); int id = (int)command & 7, count = (int)(command >> 3);
                    if (count > 100000) throw new FormatException("Oversized vector geometry");
                    for (int i = 0; i < count; i++)
                    {
                        // ClosePath has no parameters and adds no point, so a ring ends at its
                        // last LineTo vertex.
                        if (id == 1 || id == 2)
                        {
                            // This is a zigzag decode: 3 becomes -2 and 4 becomes 2.
                            uint ux = (uint)g.Var(), uy = (uint)g.Var(); px += (int)(ux >> 1) ^ -((int)ux & 1); py += (int)(uy >> 1) ^ -((int)uy & 1);
                            // Each MoveTo starts a new path, and a LineTo before any MoveTo
                            // throws.
                            if (id == 1) { path = new List<Vector2>(); f.paths.Add(path); } if (path == null) throw new FormatException("Invalid vector path"); path.Add(new Vector2(px, py));
                        }
                        else if (id != 7) throw new FormatException("Unsupported vector command");
                    }
                }
                features.Add(f);
            }
        }

        public static Vector2 TilePosition(double lat, double lon, int zoom)
        {
            // Latitude is clamped to ±85 because the Mercator y value grows without bound at the
            // poles. Example: latitude 0, longitude 0 at zoom 1 gives (1,1).
            double n = 1 << zoom, rad = Math.Max(-85, Math.Min(85, lat)) * Math.PI / 180;
            return new Vector2((float)((lon + 180) / 360 * n),
                (float)((1 - Math.Log(Math.Tan(rad) + 1 / Math.Cos(rad)) / Math.PI) / 2 * n));
        }
        public static void Coordinates(double tx, double ty, int zoom, out double lat, out double lon)
        {
            // This inverts TilePosition, taking fractional tile coordinates back to degrees.
            double n = 1 << zoom; lon = tx / n * 360 - 180;
            lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * ty / n))) * 180 / Math.PI;
        }
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371000, k = Math.PI / 180;
            double dLat = (lat2 - lat1) * k / 2, dLon = (lon2 - lon1) * k / 2;
            // This is the haversine formula with a mean Earth radius in metres. Min(1, …) keeps
            // the Asin argument in range despite rounding.
            return R * 2 * Math.Asin(Math.Sqrt(Math.Min(1, Math.Sin(dLat) * Math.Sin(dLat) + Math.Cos(lat1 * k) * Math.Cos(lat2 * k) * Math.Sin(dLon) * Math.Sin(dLon))));
        }

        sealed class Reader
        {
            readonly byte[] bytes; int p;
            public Reader(byte[] data) { bytes = data; }
            public bool More => p < bytes.Length;
            public ulong Var()
            {
                ulong value = 0;
                // Reads little-endian 7-bit groups, at most 10 bytes, until a byte has its high
                // bit clear.
                for (int shift = 0; shift < 64; shift += 7)
                {
                    if (p >= bytes.Length) throw new FormatException("Truncated vector tile");
                    byte b = bytes[p++]; value |= (ulong)(b & 127) << shift; if (b < 128) return value;
                }
                throw new FormatException("Invalid vector integer");
            }
            public byte[] Bytes()
            {
                int n = checked((int)Var());
                // The length must fit in the remaining bytes, which keeps the copy in bounds.
                if (n > bytes.Length - p) throw new FormatException("Invalid vector field");
                byte[] data = new byte[n]; Array.Copy(bytes, p, data, 0, n); p += n; return data;
            }
            public void Skip(int wire)
            {
                // Wire type 0 is a varint, 2 is length-delimited, 1 is 8 fixed bytes and 5 is 4.
                // Any other type throws.
                if (wire == 0) Var();
                else if (wire == 2) Bytes();
                else if (wire == 1) p += 8;
                else if (wire == 5) p += 4;
                else throw new FormatException("Invalid vector wire type");
                // The fixed-width skips only move p, so bounds are checked afterwards.
                if (p > bytes.Length) throw new FormatException("Truncated vector field");
            }
        }
    }
}
