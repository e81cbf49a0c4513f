using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

/// <summary>
/// Keeps a weak reference to every added item alongside the base cache, so FindMatch can still find
/// an item the base cache no longer holds, as long as it has not been garbage-collected.
/// </summary>
internal class WeakItemCache<T> : CacheBase<T> where T : CacheableItem, IComparable<T>
{
  public WeakItemCache(int capacity)
  {
    dependents = new List<WeakReference>();
    maxCount = capacity;
  }

  protected override bool IsEnabled
  {
    get
    {
      return true;
    }
  }

  public void Add(T item)
  {
    lock (GetSyncRoot())
    {
      dependents.Add(new WeakReference(item));
      AddItem(item);
    }
  }

  public void Clear()
  {
    lock (GetSyncRoot())
    {
      dependents.Clear();
      ClearItems();
    }
  }

  /// <summary>
  /// Scans the weak references in insertion order for the first live item that compares equal to
  /// value. A hit is added back to the base cache and returned, and no hit returns null.
  /// </summary>
  public T FindMatch(T value)
  {
    lock (GetSyncRoot())
    {
      foreach (WeakReference wr in dependents)
      {
        T to = wr.Target as T;
        if (to == null)
          continue;
        int l = to.CompareTo(value);

        if (l == 0)
        {
          AddItem(to);
          return to;
        }
      }
      return default(T);
    }
  }
}

internal class GraphicLayer2
{
  public Color LayerColor;
  public string layerName;
  private readonly DicomDataSetCollection GraphicsLayerSequence;
  public int grayscaleValue;
  private int _layerGroupOrder;
  private int _layerOrder;

  internal GraphicLayer2(DicomDataSet ds)
  {
    _layerGroupOrder = 0;
    _layerOrder = 0;
    layerName = "";
    grayscaleValue = 0;
    LayerColor = Color.Black;
    GraphicsLayerSequence = ds.GetAttributeByKeyword(Keyword.GraphicLayerSequence).MaterializeSequence();
  }

  /// <summary>
  /// Returns one layer per call in ascending GraphicLayerOrder, with a missing order counting as 1
  /// and equal orders taken in sequence order, then null. For example, orders [2,1,1] yield items
  /// 2, 3, 1, then null.
  /// </summary>
  internal DicomDataSet FindNextLayer()
  {
    if (GraphicsLayerSequence == null)
      return null;

    int i = 0;
    int minValue = 65535;
    DicomDataSet selDS = null;
    int layerGroupOrder = 65535;
    bool alreadySelected = false;

    foreach (DicomDataSet ds in GraphicsLayerSequence)
    {
      i++;
      DicomAttribute order = ds.GetAttributeByKeyword(Keyword.GraphicLayerOrder);
      int owner = order.ExistsWithValue ? Int32.Parse(order.GetValuePart(1)) : 1;
      // Accepts an order strictly between the last returned order and the best found so far, or
      // the first entry with the same order placed after the last returned position.
      if ((owner >= minValue || owner <= _layerGroupOrder) && (owner != _layerGroupOrder || i <= _layerOrder || alreadySelected))
        continue;

      minValue = owner;
      selDS = ds;
      layerGroupOrder = i;
      alreadySelected = owner == _layerGroupOrder;
    }

    if (selDS == null)
      return null;

    // Keeping the chosen order value and its 1-based position lets the next call resume after this
    // layer.
    _layerGroupOrder = minValue;
    _layerOrder = layerGroupOrder;

    layerName = selDS.GetAttributeByKeyword(Keyword.GraphicLayer).String;
    LayerColor = selDS.GetColourFromAttributes(Keyword.GraphicLayerRecommendedDisplayCIELabValue, Keyword.GraphicLayerRecommendedDisplayRGBValue, Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, Color.White);

    // An explicit grayscale attribute wins, otherwise the value is derived from the chosen colour.
    grayscaleValue = selDS[Keyword.GraphicLayerRecommendedDisplayGrayscaleValue].Exists
      ? selDS[Keyword.GraphicLayerRecommendedDisplayGrayscaleValue].GetFirstUInt16()
      : DicomMediaUtilities.ToGrayscaleUShort(LayerColor);
    return selDS;
  }
}
