/*
 * Keeps a stack of grids, each half the size of the one below (rounded up) and ending at a 1x1
 * root. Cells inherit their starting value from the parent cell, which then only grows. Probe
 * writes bits through the decoder for a known cost grid. GetValue and CanReach rebuild the same
 * values by reading bits back. Parent cells are always settled before their children, so the
 * writer and the reader stay in step.
 */
using System;

internal class PyramidLevel {
	public int[,] SourceCosts;
	public bool[,] IsComputed;
	private readonly CodeBlockDecoder decoder;
	public bool[,] Visited;
	private PyramidLevel parent;
	public int[,] Values;
	public int Width;
	public int Height;

	private PyramidLevel(CodeBlockDecoder decoder) {			this.decoder = decoder;
	}

	/// <summary>
	/// The clone gets its own Values, Visited and IsComputed arrays, but shares the SourceCosts
	/// array with the original.
	/// </summary>
	internal PyramidLevel Clone() {
		PyramidLevel level = base.MemberwiseClone() as PyramidLevel;
		level.Values = ((int[,])this.Values.Clone());
		level.Visited = ((bool[,])this.Visited.Clone());
		level.IsComputed = ((bool[,])this.IsComputed.Clone());
		if (this.parent != null) {
			this.parent = this.parent.Clone();
		}
		return level;
	}

	/// <summary>
	/// Each parent cell is the minimum of its 2x2 child block, with fewer cells on an odd edge. For
	/// example, 5x3 builds parents of 3x2, then 2x1, then 1x1.
	/// </summary>
	public static PyramidLevel BuildLevel(int width, int height, int[,] sourceCosts, CodeBlockDecoder decoder) {
		PyramidLevel level = new PyramidLevel(decoder) {
			Width = width,
			Height = height,
			Visited = new bool[width, height],
			SourceCosts = sourceCosts,
			IsComputed = new bool[width, height],
			Values = new int[width, height]
		};
		if (width > 1 || height > 1) {
			int[,] array = new int[(width + 1) / 2, (height + 1) / 2];
			for (int i = 0; i < (width + 1) / 2; i++) {
				for (int j = 0; j < (height + 1) / 2; j++) {
					bool hasNextRow = (i * 2 + 1 < width);
					bool hasNextColumn = (j * 2 + 1 < height);
					array[i, j] = level.SourceCosts[i * 2, j * 2];
					if (hasNextRow) {
						array[i, j] = System.Math.Min(array[i, j], level.SourceCosts[i * 2 + 1, j * 2]);
					}
					if (hasNextColumn) {
						array[i, j] = System.Math.Min(array[i, j], level.SourceCosts[i * 2, j * 2 + 1]);
					}
					if (hasNextRow && hasNextColumn) {
						array[i, j] = System.Math.Min(array[i, j], level.SourceCosts[i * 2 + 1, j * 2 + 1]);
					}
				}
			}
			level.parent = PyramidLevel.BuildLevel((width + 1) / 2, (height + 1) / 2, array, decoder);
		}
		return level;
	}

	/// <summary>
	/// Returns true when the cell's value is above threshold. Otherwise it writes a 0 for each step
	/// up and a closing 1, then marks the cell visited.
	/// </summary>
	internal bool Probe(int x, int y, int threshold) {
		if (this.Visited[x, y]) {
			return this.SourceCosts[x, y] > threshold;
		}
		if (this.Values[x, y] > threshold) {
			return true;
		}
		if (this.parent != null) {
			if (this.parent.Probe(x / 2, y / 2, threshold)) {
				return true;
			}
			if (!this.IsComputed[x, y]) {
				this.IsComputed[x, y] = true;
				this.Values[x, y] = this.parent.GetValue(x / 2, y / 2);
			}
			if (!this.parent.Visited[x / 2, y / 2]) {
				this.parent.Visited[x / 2, y / 2] = true;
				this.decoder.AppendBit(1);
			}
		}
		// Stops early once the value passes threshold and leaves the cell unvisited, so a later
		// call with a higher threshold continues from here.
		while (this.Values[x, y] < this.SourceCosts[x, y] && this.Values[x, y] <= threshold) {
			ref int ptr = ref this.Values[x, y];
			ptr++;
			this.decoder.AppendBit(0);
		}
		if (this.Values[x, y] > threshold) {
			return true;
		}
		this.decoder.AppendBit(1);
		this.Visited[x, y] = true;
		return false;
	}

	public static PyramidLevel Create(int width, int height, CodeBlockDecoder decoder) {
		PyramidLevel level = new PyramidLevel(decoder) {
			Width = width,
			Height = height,
			Values = new int[width, height],
			Visited = new bool[width, height],
			SourceCosts = null,
			IsComputed = new bool[width, height]
		};
		if (width > 1 || height > 1) {
			level.parent = PyramidLevel.Create((width + 1) / 2, (height + 1) / 2, decoder);
		}
		else {
			// The root has no parent, so it starts at 0 and is marked computed.
			level.IsComputed[0, 0] = true;
		}
		return level;
	}

	/// <summary>
	/// Takes the parent's value, then adds the count that CountRun(1) reports from the decoder.
	/// </summary>
	public int GetValue(int x, int y) {
		if (this.Visited[x, y]) {
			return this.Values[x, y];
		}
		if (this.parent != null) {
			this.Values[x, y] = this.parent.GetValue(x / 2, y / 2);
			this.IsComputed[x, y] = true;
		}
		ref int ptr = ref this.Values[x, y];
		ptr += this.decoder.CountRun(1);
		this.Visited[x, y] = true;
		return this.Values[x, y];
	}

	/// <summary>
	/// Reading side of Probe. If the value is 2 and the threshold is 3, the bits 0,0 raise it to 4
	/// and return true without marking the cell visited.
	/// </summary>
	public bool CanReach(int x, int y, int threshold) {
		if (this.Values[x, y] > threshold) {
			return true;
		}
		if (this.Visited[x, y]) {
			return false;
		}
		if (this.parent != null && this.parent.CanReach(x / 2, y / 2, threshold)) {
			return true;
		}
		// For a root made by Create, IsComputed is already set, so the null parent is never used
		// here.
		if (!this.IsComputed[x, y]) {
			this.IsComputed[x, y] = true;
			this.Values[x, y] = this.parent.GetValue(x / 2, y / 2);
		}
		while (this.decoder.DecodeBit() != 1) {
			ref int ptr = ref this.Values[x, y];
			ptr++;
			if (this.Values[x, y] > threshold) {
				return true;
			}
		}
		this.Visited[x, y] = true;
		return this.Values[x, y] > threshold;
	}
}
