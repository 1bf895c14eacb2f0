/*
 * Trench building blocks: Props collects mesh instances by kind, and Emit merges each kind into
 * static, chunked GameObjects under a root, choosing material, collider and shadows per kind.
 * Before merging, the solid kinds have their transforms passed through Settle. KitPiece wraps one
 * trench mesh and reads its geometry to find the floor ends, an optional side branch or zigzag
 * bend, and a 0.2-unit grid of lowest upward-facing heights that LowAt searches. Analyse must run
 * before Pitch, Side or LowAt mean anything, and Ramp copies its end measurements into the new
 * piece. Top and Shell split the mesh at height 1.5400001 and cache the result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static partial class WETrenchField
{
	// Batches of trench props, merged per kind into static meshes.
	private partial class Props
	{
		public enum K
		{
			Sandbag = 0,
			Wood = 1,
			Dirt = 2,
			Net = 3,
			Metal = 4,
			Wire = 5,
			Log = 6,
		}

		/// <summary>
		/// Emit makes objects only for kinds that have a list; a list with no entries yields no
		/// object.
		/// </summary>
		readonly Dictionary<K, List<CombineInstance>> parts = new Dictionary<K, List<CombineInstance>>();

		public void Emit(Transform root, Material sandbag, Material wood, Material dirt, Material net, Material metal, int layer)
		{
			// Settle the solid kinds onto whatever lies beneath them.
			foreach (KeyValuePair<K, List<CombineInstance>> bucket in parts)
			{
				K key = bucket.Key;
				if (key == K.Wood || key == K.Metal || key == K.Log || key == K.Sandbag || key == K.Dirt)
				{
					List<CombineInstance> list = bucket.Value;
					for (int i = 0; i < list.Count; i++)
					{
						// CombineInstance is a struct, so the element is copied, given Settle's
						// transform, and written back; changing ci alone would leave the list as
						// it was.
						CombineInstance ci = list[i];
						ci.transform = Settle(ci, key);
						list[i] = ci;
					}
				}
			}
			// A bright metal reads badly in the trench; swap in a darker copy.
			if (metal && metal.HasProperty("_Color"))
			{
				// Only materials with _Color are checked; one whose colour grayscale exceeds Wall
				// is replaced by a dark copy, so the caller's material is left unchanged.
				if (metal.color.grayscale > Wall)
				{
					metal = new Material(metal) { name = "WE metal dark", color = new Color(0.2f, 0.19f, 0.18f) };
				}
			}
			foreach (KeyValuePair<K, List<CombineInstance>> bucket in parts)
			{
				K key = bucket.Key;
				// Sandbag lists are settled above, but this loop builds no object for them.
				if (key == K.Sandbag) { continue; }
				// Dirt uses dirt; Net uses net, or dirt when net is null; Metal and Wire use
				// metal; Wood and Log use wood.
				Material mat = key == K.Dirt ? dirt : key == K.Net ? (net ? net : dirt) : key == K.Metal || key == K.Wire ? metal : wood;
				bool collide = key == K.Dirt || key == K.Log || key == K.Wood;
				List<CombineInstance> all = bucket.Value;
				// Each kind is split into chunks of at most 1500 instances, so 3200 instances
				// become 1500, 1500 and 200, each chunk a separate object.
				for (int start = 0; start < all.Count; start += 1500)
				{
					List<CombineInstance> chunk = all.GetRange(start, Mathf.Min(1500, all.Count - start));
					// UInt32 indices let one merged chunk pass 65535 vertices.
					Mesh mesh = new Mesh { name = "WE " + key, indexFormat = IndexFormat.UInt32 };
					// Merges into a single submesh and applies each instance's transform matrix.
					mesh.CombineMeshes(chunk.ToArray(), true, true);
					mesh.RecalculateBounds();
					GameObject go = new GameObject("WE " + key);
					go.layer = layer;
					// With worldPositionStays false, the object sits at root's origin, so the
					// merged vertices are read in root's space.
					go.transform.SetParent(root, false);
					go.AddComponent<MeshFilter>().sharedMesh = mesh;
					MeshRenderer mr = go.AddComponent<MeshRenderer>();
					mr.sharedMaterial = mat;
					mr.shadowCastingMode = key == K.Wire ? ShadowCastingMode.Off : ShadowCastingMode.On;
					if (collide)
					{
						go.AddComponent<MeshCollider>().sharedMesh = mesh;
					}
					go.isStatic = true;
				}
			}
		}
	}

	// One modular trench segment of the kit, with its measured ends, branch and bend.
	private class KitPiece
	{
		/// <summary>
		/// Cell size of the Low grid; both AnalyseLow and LowAt convert coordinates with it.
		/// </summary>
		const float G = 0.2f;

		public string Name;
		public Mesh Mesh;
		/// <summary>
		/// Z0 and Z1 bound the floor vertices (y below 0.12) along z; Analyse sets them.
		/// </summary>
		public float Z0;
		public float Z1;
		/// <summary>
		/// X0/W0 and X1/W1 are the floor's centre x and width at the Z0 and Z1 ends.
		/// </summary>
		public float X0;
		public float X1;
		public float W0;
		public float W1;
		/// <summary>
		/// Branch fields are set only for T-junction pieces: BSide is +1 or -1, BEdge is the
		/// outermost floor x on that side, and BZ is the z centre of the floor at that edge.
		/// </summary>
		public bool Branch;
		public float BZ;
		public float BEdge;
		public int BSide;
		/// <summary>
		/// +1 or -1 for a Zigzag whose middle floor lies right or left of the end centres;
		/// otherwise it stays 0.
		/// </summary>
		public int Bend;
		public KitPiece Block;
		Mesh top;
		Mesh shell;
		public float MinY;
		/// <summary>
		/// Lowest upward-facing height per cell, indexed [x, z] from origin (GX, GZ);
		/// float.MaxValue marks a cell that no floor covers.
		/// </summary>
		public float[,] Low;
		public float GX;
		public float GZ;
		public int GW;
		public int GH;

		// Only the triangles lying wholly above the floor line.
		public Mesh Top
		{
			get
			{
				// Unity's bool check also treats a destroyed cached mesh as missing and rebuilds
				// it.
				if (top) { return top; }
				Vector3[] v = Mesh.vertices;
				int[] tris = Mesh.triangles;
				List<int> kept = new List<int>();
				for (int i = 0; i + 2 < tris.Length; i += 3)
				{
					// A triangle is kept only if all three vertices lie above the line; the whole
					// vertex array is reused, so vertices of dropped triangles stay in the mesh
					// with no triangle using them.
					if (Mathf.Min(v[tris[i]].y, Mathf.Min(v[tris[i + 1]].y, v[tris[i + 2]].y)) > 1.5400001f)
					{
						kept.Add(tris[i]);
						kept.Add(tris[i + 1]);
						kept.Add(tris[i + 2]);
					}
				}
				top = new Mesh { name = Name + " top", indexFormat = Mesh.indexFormat };
				top.vertices = v;
				top.normals = Mesh.normals;
				top.uv = Mesh.uv;
				top.tangents = Mesh.tangents;
				top.SetTriangles(kept, 0);
				top.RecalculateBounds();
				return top;
			}
		}

		// The lower triangles, pushed slightly inward so they sit just behind the walls.
		public Mesh Shell
		{
			get
			{
				if (shell) { return shell; }
				Vector3[] v = Mesh.vertices;
				int[] tris = Mesh.triangles;
				Vector3[] normals = Mesh.normals;
				Vector2[] uvs = Mesh.uv;
				bool hasNormals = normals.Length == v.Length;
				bool hasUvs = uvs.Length == v.Length;
				List<Vector3> verts = new List<Vector3>();
				List<Vector2> uv = new List<Vector2>();
				List<int> idx = new List<int>();
				for (int i = 0; i + 2 < tris.Length; i += 3)
				{
					Vector3 p0 = v[tris[i]];
					Vector3 p1 = v[tris[i + 1]];
					Vector3 p2 = v[tris[i + 2]];
					// This is the complement of Top: any triangle with a vertex at or below the
					// line ends up here.
					if (Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y)) > 1.5400001f) { continue; }
					Vector3 n = Vector3.Cross(p1 - p0, p2 - p0).normalized;
					// The face normal is flipped when it disagrees with the summed vertex normals,
					// so the inset always moves against the surface's facing side.
					if (hasNormals && Vector3.Dot(n, normals[tris[i]] + normals[tris[i + 1]] + normals[tris[i + 2]]) < 0f)
					{
						n = -n;
					}
					for (int k = 0; k < 3; k++)
					{
						Vector3 q = v[tris[i + k]];
						// Inset fades with height: 0 at y 1.54, 0.035 at y 1.39, and the full 0.07
						// at or below y 1.24.
						float inset = 0.07f * Mathf.Clamp01((1.5400001f - q.y) / 0.3f);
						// Every triangle gets three fresh vertices, so nothing is welded and
						// RecalculateNormals gives flat faces.
						idx.Add(verts.Count);
						verts.Add(q - n * inset);
						uv.Add(hasUvs ? uvs[tris[i + k]] : Vector2.zero);
					}
				}
				shell = new Mesh { name = Name + " shell", indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
				shell.SetVertices(verts);
				shell.SetUVs(0, uv);
				shell.SetTriangles(idx, 0);
				shell.RecalculateNormals();
				shell.RecalculateTangents();
				shell.RecalculateBounds();
				return shell;
			}
		}

		public float Pitch
		{
			get { return Z1 - Z0; }
		}

		public int Side
		{
			get { return Branch ? BSide : Bend; }
		}

		// Lowest walkable height within r of (x, z), or float.MaxValue off the piece.
		public float LowAt(float x, float z, float r)
		{
			if (Low == null) { return float.MaxValue; }
			int cx = Mathf.RoundToInt((x - GX) / G);
			int cz = Mathf.RoundToInt((z - GZ) / G);
			// If the point is off the grid, or its nearest cell has no floor, float.MaxValue is
			// returned before any search.
			if (cx < 0 || cz < 0 || cx >= GW || cz >= GH || Low[cx, cz] == float.MaxValue) { return float.MaxValue; }
			// For r = 0.3, reach is 2, but only the 3x3 cells within 0.3 pass the circle test
			// (diagonal 0.08 ≤ 0.09; two cells out gives 0.16).
			int reach = Mathf.CeilToInt(r / G);
			float low = float.MaxValue;
			for (int ix = Mathf.Max(0, cx - reach); ix <= Mathf.Min(GW - 1, cx + reach); ix++)
			{
				for (int iz = Mathf.Max(0, cz - reach); iz <= Mathf.Min(GH - 1, cz + reach); iz++)
				{
					float dx = (ix - cx) * G;
					float dz = (iz - cz) * G;
					if (dx * dx + dz * dz <= r * r)
					{
						// Empty cells hold float.MaxValue, so they never lower the result.
						low = Mathf.Min(low, Low[ix, iz]);
					}
				}
			}
			return low;
		}

		public void Analyse()
		{
			Vector3[] v = Mesh.vertices;
			// MinY counts only vertices that some triangle uses.
			MinY = float.MaxValue;
			foreach (int t in Mesh.triangles)
			{
				MinY = Mathf.Min(MinY, v[t].y);
			}
			Z0 = float.MaxValue;
			Z1 = float.MinValue;
			foreach (Vector3 p in v)
			{
				if (p.y < 0.12f)
				{
					Z0 = Mathf.Min(Z0, p.z);
					Z1 = Mathf.Max(Z1, p.z);
				}
			}
			// When no vertex lies below 0.12, the z extent falls back to the mesh bounds, with
			// centred ends of width 1.
			if (Z0 > Z1)
			{
				Bounds b = Mesh.bounds;
				Z0 = b.min.z;
				Z1 = b.max.z;
				X0 = X1 = b.center.x;
				W0 = W1 = 1f;
			}
			else
			{
				End(v, Z0, out X0, out W0);
				End(v, Z1, out X1, out W1);
				float mid = (X0 + X1) * 0.5f;
				// With W0 = 2 and W1 = 3, half is 1.5, so a middle floor vertex 2 units off centre
				// counts toward the lean.
				float half = Mathf.Min(W0, W1) * 0.5f + 0.5f;
				float lean = 0f;
				float maxX = float.MinValue;
				float minX = float.MaxValue;
				int count = 0;
				foreach (Vector3 p in v)
				{
					// Vertices within 0.4 of either end are ignored, so the end openings do not
					// count as a branch.
					if (p.y < 0.12f && p.z > Z0 + 0.4f && p.z < Z1 - 0.4f && Mathf.Abs(p.x - mid) > half)
					{
						lean += p.x - mid;
						count++;
						maxX = Mathf.Max(maxX, p.x);
						minX = Mathf.Min(minX, p.x);
					}
				}
				// A branch needs at least four such vertices and a name containing T-junction; a
				// wide floor alone does not set Branch.
				if (count >= 4 && Name.Contains("T-junction"))
				{
					Branch = true;
					BSide = lean > 0f ? 1 : -1;
					BEdge = BSide > 0 ? maxX : minX;
					float zMin = float.MaxValue;
					float zMax = float.MinValue;
					foreach (Vector3 p in v)
					{
						if (p.y < 0.12f && Mathf.Abs(p.x - BEdge) < 0.35f)
						{
							zMin = Mathf.Min(zMin, p.z);
							zMax = Mathf.Max(zMax, p.z);
						}
					}
					// If no floor vertex lies near BEdge, BZ falls back to the piece's midpoint.
					BZ = zMin <= zMax ? (zMin + zMax) * 0.5f : (Z0 + Z1) * 0.5f;
				}
				if (Name.Contains("Zigzag"))
				{
					float zMid = (Z0 + Z1) * 0.5f;
					float xMin = float.MaxValue;
					float xMax = float.MinValue;
					foreach (Vector3 p in v)
					{
						if (p.y < 0.12f && Mathf.Abs(p.z - zMid) < 0.4f)
						{
							xMin = Mathf.Min(xMin, p.x);
							xMax = Mathf.Max(xMax, p.x);
						}
					}
					if (xMin <= xMax)
					{
						Bend = (xMin + xMax) * 0.5f > mid ? 1 : -1;
					}
				}
			}
			// Runs on both paths, so every analysed piece gets a Low grid.
			AnalyseLow();
		}

		// Rasterises the upward-facing triangles into a grid of lowest heights.
		public void AnalyseLow()
		{
			Vector3[] v = Mesh.vertices;
			Vector3[] normals = Mesh.normals;
			int[] tris = Mesh.triangles;
			Bounds bounds = Mesh.bounds;
			GX = bounds.min.x;
			GZ = bounds.min.z;
			// A 3-unit-wide bounds gives GW = 16, so the grid points cover both edges.
			GW = Mathf.CeilToInt(bounds.size.x / G) + 1;
			GH = Mathf.CeilToInt(bounds.size.z / G) + 1;
			Low = new float[GW, GH];
			for (int x = 0; x < GW; x++)
			{
				for (int z = 0; z < GH; z++)
				{
					Low[x, z] = float.MaxValue;
				}
			}
			bool hasNormals = normals.Length == v.Length;
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				Vector3 a = v[tris[i]];
				Vector3 b = v[tris[i + 1]];
				Vector3 c = v[tris[i + 2]];
				float up = hasNormals
					? (normals[tris[i]].y + normals[tris[i + 1]].y + normals[tris[i + 2]].y) / 3f
					: Vector3.Cross(b - a, c - a).normalized.y;
				// Triangles with averaged normal y below 0.35 (walls, undersides) are not floor.
				if (up < 0.35f) { continue; }
				float minX = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
				float maxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
				float minZ = Mathf.Min(a.z, Mathf.Min(b.z, c.z));
				float maxZ = Mathf.Max(a.z, Mathf.Max(b.z, c.z));
				float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
				// A near-zero determinant means the triangle has almost no area seen from above,
				// so it is skipped.
				if (Mathf.Abs(det) < 1e-07f) { continue; }
				for (int gx = Mathf.Max(0, Mathf.FloorToInt((minX - GX) / G)); gx <= Mathf.Min(GW - 1, Mathf.CeilToInt((maxX - GX) / G)); gx++)
				{
					for (int gz = Mathf.Max(0, Mathf.FloorToInt((minZ - GZ) / G)); gz <= Mathf.Min(GH - 1, Mathf.CeilToInt((maxZ - GZ) / G)); gz++)
					{
						float px = GX + gx * G;
						float pz = GZ + gz * G;
						float wa = ((b.z - c.z) * (px - c.x) + (c.x - b.x) * (pz - c.z)) / det;
						float wb = ((c.z - a.z) * (px - c.x) + (a.x - c.x) * (pz - c.z)) / det;
						float wc = 1f - wa - wb;
						// The -0.02 tolerance lets grid points just outside an edge count, closing
						// gaps along shared edges.
						if (wa < -0.02f || wb < -0.02f || wc < -0.02f) { continue; }
						float y = wa * a.y + wb * b.y + wc * c.y;
						// Where floors overlap in plan, the lowest one wins.
						if (y < Low[gx, gz])
						{
							Low[gx, gz] = y;
						}
					}
				}
			}
		}

		// Centre and width of the floor-level vertices at one end of the piece.
		static void End(Vector3[] v, float z, out float cx, out float w)
		{
			float min = float.MaxValue;
			float max = float.MinValue;
			foreach (Vector3 p in v)
			{
				if (p.y < 0.12f && Mathf.Abs(p.z - z) < 0.35f)
				{
					min = Mathf.Min(min, p.x);
					max = Mathf.Max(max, p.x);
				}
			}
			// With no floor vertex near this z, the end gets centre 0 and width 1.
			if (min > max)
			{
				cx = 0f;
				w = 1f;
				return;
			}
			cx = (min + max) * 0.5f;
			w = max - min;
		}

		// A copy whose floor rises along its length toward the kit's top.
		public KitPiece Ramp(string name)
		{
			Vector3[] src = Mesh.vertices;
			Vector3[] dst = new Vector3[src.Length];
			for (int i = 0; i < src.Length; i++)
			{
				Vector3 p = src[i];
				// t is capped at 0.97: halfway along, a vertex below KitTop rises 48.5% of its gap
				// to it, and at Z1 it rises 97%.
				float t = Mathf.Clamp01((p.z - Z0) / Mathf.Max(0.1f, Z1 - Z0)) * 0.97f;
				if (p.y < KitTop)
				{
					p.y += (KitTop - p.y) * t;
				}
				dst[i] = p;
			}
			Mesh mesh = new Mesh { name = name, indexFormat = Mesh.indexFormat };
			mesh.vertices = dst;
			mesh.normals = Mesh.normals;
			mesh.uv = Mesh.uv;
			mesh.tangents = Mesh.tangents;
			mesh.triangles = Mesh.triangles;
			mesh.RecalculateBounds();
			// Only the end measurements and MinY carry over; Branch, Bend and Block stay at their
			// defaults, and Low is rebuilt from the lifted mesh.
			KitPiece ramp = new KitPiece { Name = name, Mesh = mesh, Z0 = Z0, Z1 = Z1, X0 = X0, X1 = X1, W0 = W0, W1 = W1, MinY = MinY };
			ramp.AnalyseLow();
			return ramp;
		}
	}

	private class KitInst
	{
		public KitPiece P;
		public Matrix4x4 M;
		public bool Collide;
		public bool Carve;
		public bool Far;
		public bool Both;
		public string Kind;
		public bool Hidden;
		public bool Ground;
		public bool Tarp;
		public KitInst Block;
		/// <summary>
		/// Ys is the only field here with a starting value; every flag starts false and every
		/// reference starts null.
		/// </summary>
		public float Ys = 1f;
	}

	private class YardPiece
	{
		public Mesh Mesh;
		public Matrix4x4 C;
		public float Len;
		public Vector3 Size;
		public bool Ok;
	}

	private struct CityBuilding
	{
		public GameObject Tpl;
		public float U;
		public float V;
		public Vector3 Face;
	}

	/// <summary>
	/// A value type: copies are independent, and a default Field has all five values at zero.
	/// </summary>
	private struct Field
	{
		public float Grass;
		public float Straw;
		public float Plow;
		public float Rows;
		public float Scorch;
	}
}
