/*
 * Decodes a flat array of doubles into a trimmed NURBS surface, then replays it through
 * SceneApiWrapper calls. Some entries pack two 16-bit integers or flags: one at byte 0 of the
 * double's bytes, the other at byte 4. The constructor reads sections in a fixed sequence (loops,
 * per-trim headers, trim knots, trim control points, surface header, U/V knots, surface control
 * points), advancing one running offset. output then emits the surface, its control grid, and
 * trims grouped by loop, finishing with material and the object end call, whose render layer id it
 * returns.
 */
using System;
using System.Collections.Generic;

namespace KeyShot11SwAddIn
{
  class NurbsObject
  {
    private int numLoops;
    private int numTrims;
    /// <summary>
    /// Number of trims in each loop, in loop order; the trims in all per-trim lists are stored
    /// consecutively, loop after loop.
    /// </summary>
    private List<int> trimsInLoop;

    // One for each trim
    private List<int> trimOrders;
    private List<int> trimDims;
    private List<int> trimNumCtrlPts;
    private List<bool> trimPeriodicities;
    private List<List<double>> trimKnots;
    private List<List<double>> trimCtrlPts;

    private int surfaceDimension;
    private bool isRational;

    private int uOrder;
    private int vOrder;
    private int uNumCtrolPts;
    private int vNumCtrolPts;
    private bool uIsPeriodic;
    private bool vIsPeriodic;
    private List<double> uKnots;
    private List<double> vKnots;
    private List<double> ctrlPts;

    /// <summary>
    /// Multiplies surface control point x, y and z at output; weights and trim coordinates are not
    /// scaled.
    /// </summary>
    float meterScale;

    private bool outputInstances;

    public NurbsObject(double[] nurbsData, float meterScale, bool outputInstances)
    {
      this.outputInstances = outputInstances;
      this.meterScale = meterScale;

      int offset = 0;

      // Loops
      double val = nurbsData[offset];
      byte[] valBytes = BitConverter.GetBytes(val);
      int valBytesLength = valBytes.Length;
      // BitConverter gives 8 bytes for a double, so the halves start at bytes 0 and 4; each
      // ToInt16 reads two bytes from there.
      numLoops = BitConverter.ToInt16(valBytes, 0);
      numTrims = BitConverter.ToInt16(valBytes, valBytesLength / 2);
      offset++;

      trimsInLoop = new List<int>(numLoops);
      // Two loop counts share one double, e.g. numLoops 3 gives 2 doubles; the second half of the
      // last one is read only while i * 2 < numLoops - 1, so exactly 3 counts are added.
      int numDoubleLoops = (int)Math.Ceiling((double)numLoops / 2.0f);
      for (int i = 0; i < numDoubleLoops; i++)
      {
        double val2 = nurbsData[offset + i];
        byte[] val2Bytes = BitConverter.GetBytes(val2);
        trimsInLoop.Add(BitConverter.ToInt16(val2Bytes, 0));
        if (i * 2 < numLoops - 1)
          trimsInLoop.Add(BitConverter.ToInt16(val2Bytes, val2Bytes.Length / 2));
      }
      offset += numDoubleLoops;

      // Trim orders and ctrl pts
      trimOrders = new List<int>();
      trimPeriodicities = new List<bool>();
      trimDims = new List<int>();
      trimNumCtrlPts = new List<int>();

      // Each trim uses two doubles: order with a periodic flag at byte 4, then dimension with
      // control point count.
      for (int i = 0; i < numTrims * 2; i += 2)
      {
        double val3 = nurbsData[offset + i];
        byte[] val3Bytes = BitConverter.GetBytes(val3);
        trimOrders.Add(BitConverter.ToInt16(val3Bytes, 0));
        trimPeriodicities.Add(BitConverter.ToBoolean(val3Bytes, val3Bytes.Length / 2));
        double val4 = nurbsData[offset + i + 1];
        byte[] val4Bytes = BitConverter.GetBytes(val4);
        trimDims.Add(BitConverter.ToInt16(val4Bytes, 0));
        trimNumCtrlPts.Add(BitConverter.ToInt16(val4Bytes, val4Bytes.Length / 2));
      }
      offset += numTrims * 2;

      // Trim knots
      trimKnots = new List<List<double>>();
      int numTotalTrimKnots = 0;
      for (int i = 0; i < numTrims; i++)
      {
        int order = trimOrders[i];
        bool periodic = trimPeriodicities[i];
        int numCtrlPts = trimNumCtrlPts[i];
        // Knot count is order plus control points, e.g. order 3 with 5 points reads 8 knots; the
        // knot lists of all trims are stored back to back.
        int numKnots = order + numCtrlPts;
        trimKnots.Add(new List<double>(numKnots));
        for (int j = 0; j < numKnots; j++)
        {
          double knot = nurbsData[offset + numTotalTrimKnots + j];
          trimKnots[i].Add(knot);
        }
        numTotalTrimKnots += numKnots;
      }
      offset += numTotalTrimKnots;

      // Trim ctrl pts
      int numTotalTrimCtrlPts = 0;
      trimCtrlPts = new List<List<double>>();
      for (int i = 0; i < numTrims; i++)
      {
        int dim = trimDims[i];
        int numCtrlPts = trimNumCtrlPts[i];
        // Trim control points are stored flat, dim values per point, all trims concatenated.
        int numTotalEntries = numCtrlPts * dim;
        trimCtrlPts.Add(new List<double>(numTotalEntries));
        for (int j = 0; j < numTotalEntries; j += dim)
        {
          for (int d = 0; d < dim; ++d)
          {
            trimCtrlPts[i].Add(nurbsData[offset + numTotalTrimCtrlPts + j + d]);
          }
        }
        numTotalTrimCtrlPts += numTotalEntries;
      }
      offset += numTotalTrimCtrlPts;

      // Dim, rational
      val = nurbsData[offset];
      valBytes = BitConverter.GetBytes(val);
      surfaceDimension = BitConverter.ToInt16(valBytes, 0);
      // A dimension of 4 means each control point carries a weight after x, y, z.
      isRational = surfaceDimension == 4;
      offset++;

      // Order
      val = nurbsData[offset];
      valBytes = BitConverter.GetBytes(val);
      uOrder = BitConverter.ToInt16(valBytes, 0);
      vOrder = BitConverter.ToInt16(valBytes, valBytes.Length / 2);
      offset++;

      // Num ctrl pts
      val = nurbsData[offset];
      valBytes = BitConverter.GetBytes(val);
      uNumCtrolPts = BitConverter.ToInt16(valBytes, 0);
      vNumCtrolPts = BitConverter.ToInt16(valBytes, valBytes.Length / 2);
      offset++;

      // Periodicity
      val = nurbsData[offset];
      valBytes = BitConverter.GetBytes(val);
      uIsPeriodic = BitConverter.ToBoolean(valBytes, 0);
      vIsPeriodic = BitConverter.ToBoolean(valBytes, valBytes.Length / 2);
      offset++;

      // U knots
      int numUKnots = uOrder + uNumCtrolPts;
      int numVKnots = vOrder + vNumCtrolPts;
      uKnots = new List<double>(numUKnots);
      for (int i = 0; i < numUKnots; i++)
      {
        uKnots.Add(nurbsData[offset + i]);
      }
      offset += numUKnots;

      // V knots
      vKnots = new List<double>(numVKnots);
      for (int i = 0; i < numVKnots; i++)
      {
        vKnots.Add(nurbsData[offset + i]);
      }
      offset += numVKnots;

      // Control points
      int numUAndV = uNumCtrolPts * vNumCtrolPts;
      int totalPts = numUAndV * surfaceDimension;
      ctrlPts = new List<double>(totalPts);
      for (int i = 0; i < totalPts; i++)
      {
        ctrlPts.Add(nurbsData[offset + i]);
      }
    }

    public int output(string name, int matId)
    {
      SceneApiWrapper.beginNURBSObject(name);

      // The domain runs from knot order-1 to knot numCtrlPts; with order 4 and 4 points (8 knots)
      // that is uKnots[3] to uKnots[4].
      double uMin = uKnots[uOrder - 1];
      double uMax = uKnots[uNumCtrolPts];
      double vMin = vKnots[vOrder - 1];
      double vMax = vKnots[vNumCtrolPts];

      SceneApiWrapper.setKnotDomain(uMin, uMax, vMin, vMax);
      SceneApiWrapper.setOrderUV(uOrder, vOrder);

      foreach (double k in uKnots)
      {
        SceneApiWrapper.addUKnot(k);
      }

      foreach (double k in vKnots)
      {
        SceneApiWrapper.addVKnot(k);
      }

      // Add the control points.
      for (int j = 0; j < vNumCtrolPts; j++)
      {
        for (int i = 0; i < uNumCtrolPts; i++)
        {
          // E.g. uNumCtrolPts 3, dimension 4, j 1, i 2 gives ((1 * 3) + 2) * 4 = 20.
          int index1 = ((j * uNumCtrolPts) + i) * surfaceDimension;

          double _x = ctrlPts[index1] * meterScale;
          double _y = ctrlPts[index1 + 1] * meterScale;
          double _z = ctrlPts[index1 + 2] * meterScale;

          // Non-rational points get weight 1.
          double _w = isRational ? ctrlPts[index1 + 3] : 1;

          SceneApiWrapper.addControlPoint(_x, _y, _z, _w);
        }
      }

      // Add all trims
      SceneApiWrapper.beginTrim();

      int trimIndex = 0;
      // trimIndex advances by each loop's trim count, so trims are consumed in stored order, loop
      // by loop.
      for (int kaguya = 0; kaguya < numLoops; kaguya++)
      {
        int val = trimsInLoop[kaguya];
        // Only the first loop is passed mask 1; every later loop gets 0.
        int intDataMask = kaguya == 0 ? 1 : 0;
        SceneApiWrapper.addTrimCurve(val, intDataMask);

        for (int i = 0; i < val; i++)
        {
          int trimInd = trimIndex + i;

          // Starting from the extreme doubles lets the knot scan below find the smallest and
          // largest knot as the trim domain.
          double trimMin = double.MaxValue;
          double trimMax = double.MinValue;

          int trimOrder = trimOrders[trimInd];
          int dim = trimDims[trimInd];
          int numCtrlPts = trimNumCtrlPts[trimInd];
          bool periodic = trimPeriodicities[trimInd];
          List<double> knots = trimKnots[trimInd];
          List<double> trimCtrlPts = this.trimCtrlPts[trimInd];

          SceneApiWrapper.addTrimNumKnots(knots.Count);
          SceneApiWrapper.setTrimOrder(trimOrder);

          foreach (double k in knots)
          {
            trimMin = k < trimMin ? k : trimMin;
            trimMax = k > trimMax ? k : trimMax;
            SceneApiWrapper.addTrimKnot(k);
          }

          SceneApiWrapper.setTrimDomain(trimMin, trimMax);

          // Only x and y are read per point; a third value is taken as the weight when dim is 3,
          // otherwise weight is 1.
          for (int j = 0; j < trimCtrlPts.Count; j += dim)
          {
            double _x = trimCtrlPts[j];
            double _y = trimCtrlPts[j + 1];
            double _w = dim == 3 ? trimCtrlPts[j + 2] : 1;

            SceneApiWrapper.addTrimControlPoint(_x, _y, _w);
          }
        }

        trimIndex += val;
      }

      SceneApiWrapper.endTrim();
      SceneApiWrapper.setMaterial(matId);

      int renderLayerId = 0;

      // renderLayerId is filled in through ref by this call and returned to the caller.
      SceneApiWrapper.endNURBSObject(ref renderLayerId, !outputInstances);
      return renderLayerId;
    }
  }
}
