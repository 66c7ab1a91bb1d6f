// Stand-in for the native Qbase library: each opened qbase keeps the parts of each unit (boxes: x, y, z, dx, dy, dz in mm)
// in memory, keyed by the pointer that it hands out.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public struct CQbase { }

public static unsafe class NativeQbase
{
  static Dictionary<IntPtr, Dictionary<string, List<double[]>>> s_qbases = new Dictionary<IntPtr, Dictionary<string, List<double[]>>>();

  public static CQbase* open(string ddqPath, string qpdPath)
  {
    CQbase* qb = (CQbase*)Marshal.AllocHGlobal(sizeof(CQbase));
    s_qbases[(IntPtr)qb] = new Dictionary<string, List<double[]>>();
    return qb;
  }

  public static void addPart(CQbase* qb, string unitId, double[] box)
  {
    if (!s_qbases[(IntPtr)qb].TryGetValue(unitId, out List<double[]> parts)) s_qbases[(IntPtr)qb][unitId] = parts = new List<double[]>();
    parts.Add(box);
  }

  public static List<double[]> parts(CQbase* qb, string unitId) => s_qbases[(IntPtr)qb].TryGetValue(unitId, out List<double[]> parts) ? parts : new List<double[]>();
  public static void close(CQbase* qb) => s_qbases.Remove((IntPtr)qb);
  public static void destroy(CQbase* qb) => *qb = default(CQbase);
  public static void free(void* p) => Marshal.FreeHGlobal((IntPtr)p);
}
