#if SPECKLE || GRASSHOPPER
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core;
using DalviZo.Data;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Sdk.Models;

#nullable disable
namespace DalviZo.SpeckleIntegration;

public partial class MBPToSpeckleConverter
{
  private List<SpeckleDataObjectWrapper> BuildWallOpeningWrappers(
    BuildingData data,
    List<string> rootPath)
  {
    List<SpeckleDataObjectWrapper> result = new List<SpeckleDataObjectWrapper>();
    if (data.Layout_WallOpening == null)
      return result;
    if (this._mode == SpeckleExportMode.Analytical)
      return result;
    List<string> path = new List<string>(rootPath)
    {
      "WallOpenings"
    };
    Dictionary<string, LayoutWall> wallById = (data.Layout_Wall ?? new List<LayoutWall>()).Where(w =>
    {
      if (w != null)
        return !string.IsNullOrWhiteSpace(w.Instance_ID);
      return false;
    }).GroupBy(w => w.Instance_ID, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    foreach (LayoutWallOpening wo in data.Layout_WallOpening)
    {
      if (wo != null && !wo.Is_Void)
      {
                LayoutWall parentWall = null;
                LayoutWall byId;
                if (!string.IsNullOrWhiteSpace(wo.Parent_Instance_ID) && wallById.TryGetValue(wo.Parent_Instance_ID, out byId))
        {
          parentWall = byId;
        }
        else
        {
          parentWall = (data.Layout_Wall ?? new List<LayoutWall>()).FirstOrDefault(w =>
          {
            if (w != null && string.Equals(w.Floor, wo.Floor, StringComparison.OrdinalIgnoreCase) && string.Equals(w.Start_Grid, wo.Start_Grid, StringComparison.OrdinalIgnoreCase))
              return string.Equals(w.End_Grid, wo.End_Grid, StringComparison.OrdinalIgnoreCase);
            return false;
          });
        }
        if (parentWall == null)
        {
          this._reporter.RecordSkip("WallOpenings", string.Format("parent Wall not found: {0} {1}→{2}", wo.Floor, wo.Start_Grid, wo.End_Grid));
        }
        else
        {
                    (double, double)? startGrid = this._grid.ResolveGridIntersection(parentWall.Start_Grid);
          (double, double)? endGrid = this._grid.ResolveGridIntersection(parentWall.End_Grid);
          (double, double)? wallZ = this._grid.ResolveWallZ(parentWall.Floor);
          if (!startGrid.HasValue || !endGrid.HasValue || !wallZ.HasValue)
          {
            this._reporter.RecordSkip("WallOpenings", "parent wall resolve failed: " + wo.Floor);
          }
          else
          {
            double startX = startGrid.Value.Item1 + parentWall.Offset_Start_X;
            double startY = startGrid.Value.Item2 + parentWall.Offset_Start_Y;
            double endX = endGrid.Value.Item1 + parentWall.Offset_End_X;
            double endY = endGrid.Value.Item2 + parentWall.Offset_End_Y;
            double wallBaseZ = wallZ.Value.Item1;
            double dx = endX - startX;
            double dy = endY - startY;
            double wallLength = Math.Sqrt(dx * dx + dy * dy);
            if (wallLength < 1E-09)
            {
              this._reporter.RecordSkip("WallOpenings", "parent wall length=0: " + wo.Floor);
            }
            else
            {
              double ux = dx / wallLength;
              double uy = dy / wallLength;
              double fromX = startX + ux * wo.Offset_From_Start;
              double fromY = startY + uy * wo.Offset_From_Start;
              double toX = startX + ux * (wo.Offset_From_Start + wo.Width);
              double toY = startY + uy * (wo.Offset_From_Start + wo.Width);
              double sillZ = wallBaseZ + wo.Sill_Height_From_FL;
              double headZ = sillZ + wo.Height;
              SpeckleGeometryWrapper geometryWrapper = CreatePolygonMeshGeometryWrapper(new List<(double, double, double)>()
              {
                (fromX, fromY, sillZ),
                (toX, toY, sillZ),
                (toX, toY, headZ),
                (fromX, fromY, headZ)
              }, path);
              if (geometryWrapper != null)
              {
                DataObject dataObject = new DataObject()
                {
                  name = wo.Instance_ID ?? "WallOpening",
                  displayValue = new List<Base>()
                  {
                    ((SpeckleWrapper) geometryWrapper).Base
                  },
                  properties = new Dictionary<string, object>()
                  {
                    ["mbp_member_type"] = "WallOpening",
                    ["mbp_floor"] = wo.Floor ?? "",
                    ["mbp_parent_instance_id"] = parentWall.Instance_ID ?? "",
                    ["mbp_parent_start_grid"] = parentWall.Start_Grid ?? "",
                    ["mbp_parent_end_grid"] = parentWall.End_Grid ?? "",
                    ["mbp_start_grid"] = wo.Start_Grid ?? "",
                    ["mbp_end_grid"] = wo.End_Grid ?? "",
                    ["mbp_offset_from_start"] = wo.Offset_From_Start,
                    ["mbp_width"] = wo.Width,
                    ["mbp_height"] = wo.Height,
                    ["mbp_sill_height"] = wo.Sill_Height_From_FL,
                    ["mbp_opening_type"] = wo.Opening_Type ?? "",
                    ["mbp_notes"] = wo.Notes ?? "",
                    ["mbp_custom_properties_json"] = MBPToSpeckleConverter.SerializeCustomProperties(wo.CustomProperties)
                  },
                  applicationId = !string.IsNullOrEmpty(wo.Instance_ID) ? wo.Instance_ID : Guid.NewGuid().ToString()
                };
                SpeckleDataObjectWrapper speckleDataObjectWrapper = new SpeckleDataObjectWrapper();
                ((SpeckleWrapper) speckleDataObjectWrapper).Base = dataObject;
                speckleDataObjectWrapper.DataObject = dataObject;
                                speckleDataObjectWrapper.Geometries = new List<SpeckleGeometryWrapper>() { geometryWrapper };
                speckleDataObjectWrapper.Path = path;
                result.Add(speckleDataObjectWrapper);
                this._reporter.RecordSuccess("WallOpenings");
              }
            }
          }
        }
      }
    }
    return result;
  }

  private static List<(double minX, double maxX, double minY, double maxY)> SubtractOpeningsFromSlab(
    double xMin,
    double xMax,
    double yMin,
    double yMax,
    double areaMinX,
    double areaMinY,
    List<LayoutSlabOpening> openings)
  {
        List<(double minX, double maxX, double minY, double maxY)> remaining = new List<(double, double, double, double)>() { (xMin, xMax, yMin, yMax) };
    if (openings == null)
      return remaining;
    foreach (LayoutSlabOpening op in openings)
    {
      if (op != null && !op.Is_Void && !(op.Width <= 0.0))
      {
        double width = op.Width;
        double depth = op.Depth > 0.0 ? op.Depth : op.Width;
        double centerX = areaMinX + op.Center_X;
        double centerY = areaMinY + op.Center_Y;
        double openMinX = centerX - width / 2.0;
        double openMaxX = centerX + width / 2.0;
        double openMinY = centerY - depth / 2.0;
        double openMaxY = centerY + depth / 2.0;
        double clipMinX = Math.Max(xMin, openMinX);
        double clipMaxX = Math.Min(xMax, openMaxX);
        double clipMinY = Math.Max(yMin, openMinY);
        double clipMaxY = Math.Min(yMax, openMaxY);
        if (!(clipMaxX <= clipMinX + 1E-06) && !(clipMaxY <= clipMinY + 1E-06))
        {
          List<(double minX, double maxX, double minY, double maxY)> next = new List<(double, double, double, double)>();
          foreach (var rect in remaining)
          {
                        double cutMinX = Math.Max(rect.minX, clipMinX);
                        double cutMaxX = Math.Min(rect.maxX, clipMaxX);
            double cutMinY = Math.Max(rect.minY, clipMinY);
                        double cutMaxY = Math.Min(rect.maxY, clipMaxY);
                        if (cutMaxX <= cutMinX + 1E-06 || cutMaxY <= cutMinY + 1E-06)
            {
              next.Add(rect);
            }
            else
            {
                            if (rect.maxY > cutMaxY + 1E-06)
                next.Add((rect.minX, rect.maxX, cutMaxY, rect.maxY));
                            if (cutMinY > rect.minY + 1E-06)
                next.Add((rect.minX, rect.maxX, rect.minY, cutMinY));
                            if (cutMinX > rect.minX + 1E-06)
                next.Add((rect.minX, cutMinX, cutMinY, cutMaxY));
                            if (rect.maxX > cutMaxX + 1E-06)
                next.Add((cutMaxX, rect.maxX, cutMinY, cutMaxY));
            }
          }
          remaining = next;
        }
      }
    }
    return remaining;
  }

  private List<SpeckleDataObjectWrapper> BuildSlabOpeningWrappers(
    BuildingData data,
    List<string> rootPath)
  {
        List<SpeckleDataObjectWrapper> result = new List<SpeckleDataObjectWrapper>();
    if (data.Layout_SlabOpening == null)
      return result;

    List<string> path = new List<string>(rootPath)
    {
      "SlabOpenings"
    };
    foreach (LayoutSlabOpening op in data.Layout_SlabOpening)
    {
            (double, double, double, double)? area;
      if (op != null && !op.Is_Void)
      {
        area = this._grid.ParseAreaCode(op.Area_Code);
        double? beamTopZ = this._grid.ResolveBeamTopZ(op.Floor);
        if (!area.HasValue || !beamTopZ.HasValue)
        {
          this._reporter.RecordSkip("SlabOpenings", "resolve failed: " + op.Floor + " " + op.Area_Code);
        }
        else if (op.Width <= 0.0)
        {
          this._reporter.RecordSkip("SlabOpenings", string.Format("invalid Width: {0}", op.Width));
        }
        else
        {
          string parentSlabId = "";
          double slabOffsetZ = 0.0;
          string slabTypeId = "";
          if (data.Layout_Slab != null)
          {
            LayoutSlab layoutSlab = data.Layout_Slab.FirstOrDefault(s =>
            {
              if (s != null && !s.Is_Void && string.Equals(s.Floor, op.Floor, StringComparison.OrdinalIgnoreCase))
                return string.Equals(s.Area_Code, op.Area_Code, StringComparison.OrdinalIgnoreCase);
              return false;
            });
            if (layoutSlab != null)
            {
              parentSlabId = layoutSlab.Instance_ID ?? "";
              slabOffsetZ = layoutSlab.Offset_Z;
              slabTypeId = layoutSlab.Type_ID ?? "";
            }
          }
          double centerX = area.Value.Item1 + op.Center_X;
          double centerY = area.Value.Item3 + op.Center_Y;
                    double slabThickness = MBPToSpeckleConverter.ResolveSlabCatalogThickness(data, slabTypeId);
                    double openingZ;
          if (this._mode != SpeckleExportMode.Analytical)
          {
            double? slabTopZ = this._grid.ResolveSlabTopZ(op.Floor, slabThickness);
            openingZ = (slabTopZ.HasValue ? slabTopZ.GetValueOrDefault() : beamTopZ.Value) + slabOffsetZ;
          }
          else
            openingZ = beamTopZ.Value;
          MB_GridGeometry.GridQuad quad;
          bool hasMovedQuad = this._grid.TryGetMovedAreaQuad(op.Area_Code, out quad);
          double areaWidth = area.Value.Item2 - area.Value.Item1;
          double areaDepth = area.Value.Item4 - area.Value.Item3;
          // Maps a point of the area rectangle into the moved quad (bilinear, as in BuildSlabWrappers).
          (double, double) toMovedQuad(double px, double py) => quad.PointAt((px - area.Value.Item1) / areaWidth, (py - area.Value.Item3) / areaDepth);
          (double, double, double) toMovedQuadPoint((double, double, double) p) { var (qx, qy) = toMovedQuad(p.Item1, p.Item2); return (qx, qy, p.Item3); }
          SpeckleGeometryWrapper geom;
          if (string.Equals(op.Shape, "Circle", StringComparison.OrdinalIgnoreCase))
          {
            double radius = op.Width / 2.0;
            double circleX = centerX;
            double circleY = centerY;
            if (hasMovedQuad)
            {
                            (double, double) moved = toMovedQuad(centerX, centerY);
              circleX = moved.Item1;
              circleY = moved.Item2;
            }
            List<(double x, double y, double z)> circlePoints = new List<(double, double, double)>();
            for (int index = 0; index < 24; ++index)
            {
              double angle = 2.0 * Math.PI * index / 24.0;
              circlePoints.Add((circleX + radius * Math.Cos(angle), circleY + radius * Math.Sin(angle), openingZ));
            }
            geom = CreatePolygonMeshGeometryWrapper(circlePoints, path);
          }
          else
          {
            if (op.Depth <= 0.0)
            {
              this._reporter.RecordSkip("SlabOpenings", string.Format("invalid Depth: {0}", op.Depth));
              continue;
            }
            double halfWidth = op.Width / 2.0;
            double halfDepth = op.Depth / 2.0;
            List<(double x, double y, double z)> pts = new List<(double, double, double)>()
            {
              (centerX - halfWidth, centerY - halfDepth, openingZ),
              (centerX + halfWidth, centerY - halfDepth, openingZ),
              (centerX + halfWidth, centerY + halfDepth, openingZ),
              (centerX - halfWidth, centerY + halfDepth, openingZ)
            };
            if (hasMovedQuad)
              pts = pts.Select(toMovedQuadPoint).ToList();
            geom = CreatePolygonMeshGeometryWrapper(pts, path);
          }
          if (geom != null)
          {
            DataObject dataObject = new DataObject()
            {
              name = op.Instance_ID ?? "SlabOpening",
              displayValue = new List<Base>()
              {
                ((SpeckleWrapper) geom).Base
              },
              properties = new Dictionary<string, object>()
              {
                ["mbp_member_type"] = "SlabOpening",
                ["mbp_floor"] = op.Floor ?? "",
                ["mbp_area_code"] = op.Area_Code ?? "",
                ["mbp_parent_instance_id"] = parentSlabId,
                ["mbp_center_x"] = op.Center_X,
                ["mbp_center_y"] = op.Center_Y,
                ["mbp_width"] = op.Width,
                ["mbp_depth"] = op.Depth,
                ["mbp_shape"] = op.Shape ?? "Rect",
                ["mbp_notes"] = op.Notes ?? "",
                ["mbp_custom_properties_json"] = MBPToSpeckleConverter.SerializeCustomProperties(op.CustomProperties)
              },
              applicationId = !string.IsNullOrEmpty(op.Instance_ID) ? op.Instance_ID : Guid.NewGuid().ToString()
            };
            SpeckleDataObjectWrapper speckleDataObjectWrapper = new SpeckleDataObjectWrapper();
            ((SpeckleWrapper) speckleDataObjectWrapper).Base = dataObject;
            speckleDataObjectWrapper.DataObject = dataObject;
            speckleDataObjectWrapper.Geometries = new List<SpeckleGeometryWrapper>() { geom };
            speckleDataObjectWrapper.Path = path;
            result.Add(speckleDataObjectWrapper);
            this._reporter.RecordSuccess("SlabOpenings");
          }
        }
      }
    }
    return result;
  }

  private List<SpeckleDataObjectWrapper> BuildSecondaryBeamWrappers(
    BuildingData data,
    List<string> rootPath)
  {
        List<SpeckleDataObjectWrapper> result = new List<SpeckleDataObjectWrapper>();
    if (data.Layout_SecondaryBeam == null)
      return result;
    List<string> path = new List<string>(rootPath)
    {
      "SecondaryBeams"
    };
    foreach (LayoutSecondaryBeam sb in data.Layout_SecondaryBeam)
    {
      if (sb != null && !sb.Is_Void && sb.Division > 0)
      {
                (double, double, double, double)? area = this._grid.ParseAreaCode(sb.Area_Code);
        double? beamTopZ = this._grid.ResolveBeamTopZ(sb.Floor);
        if (!area.HasValue || !beamTopZ.HasValue)
        {
          this._reporter.RecordSkip("SecondaryBeams", "resolve failed: " + sb.Floor + " " + sb.Area_Code);
        }
        else
        {
          List<SpanEntry> spans = sb.Spans != null ? sb.Spans.OrderBy(s => s.Span_Index).ToList() : null;
          if (spans == null)
            spans = new List<SpanEntry>();
          bool isXDir = string.Equals(sb.Direction, "X", StringComparison.OrdinalIgnoreCase);
          MB_GridGeometry.GridQuad quad;
          bool hasMovedQuad = this._grid.TryGetMovedAreaQuad(sb.Area_Code, out quad);
          for (int splitIndex = 1; splitIndex <= sb.Division; ++splitIndex)
          {
            double startX;
            double startY;
            double endX;
            double endY;
            if (isXDir)
            {
              double lineY = area.Value.Item3 + (area.Value.Item4 - area.Value.Item3) * splitIndex / (sb.Division + 1);
              startX = area.Value.Item1;
              startY = lineY;
              endX = area.Value.Item2;
              endY = lineY;
              if (hasMovedQuad)
              {
                                double ratio = area.Value.Item4 > area.Value.Item3 ? (lineY - area.Value.Item3) / (area.Value.Item4 - area.Value.Item3) : 0.0;
                ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>> spanLine = quad.SpanLineAtV(ratio);
                (double x, double y) lineStart = spanLine.Item1;
                (double x, double y) lineEnd = spanLine.Item2;
                startX = lineStart.x;
                startY = lineStart.y;
                endX = lineEnd.x;
                endY = lineEnd.y;
              }
            }
            else
            {
              double lineX = area.Value.Item1 + (area.Value.Item2 - area.Value.Item1) * splitIndex / (sb.Division + 1);
              startX = lineX;
              startY = area.Value.Item3;
              endX = lineX;
              endY = area.Value.Item4;
              if (hasMovedQuad)
              {
                                double ratio = area.Value.Item2 > area.Value.Item1 ? (lineX - area.Value.Item1) / (area.Value.Item2 - area.Value.Item1) : 0.0;
                ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>> spanLine = quad.SpanLineAtU(ratio);
                (double x, double y) lineStart = spanLine.Item1;
                (double x, double y) lineEnd = spanLine.Item2;
                startX = lineStart.x;
                startY = lineStart.y;
                endX = lineEnd.x;
                endY = lineEnd.y;
              }
            }
            SpanEntry span = spans.FirstOrDefault(s => s.Span_Index == splitIndex) ?? (splitIndex - 1 < spans.Count ? spans[splitIndex - 1] : null);
            double offsetStartZ = span != null ? span.Offset_Start_Z : 0.0;
            double offsetEndZ = span != null ? span.Offset_End_Z : 0.0;
            double rotation = span != null ? span.Rotation : 0.0;
            string typeId = span != null ? span.Type_ID ?? "" : "";
            string slabTypeId = span != null ? span.Slab_Type_ID ?? "" : "";
            double offsetSlabZ = span != null ? span.Offset_Slab_Z : 0.0;
            string justification = span == null || string.IsNullOrWhiteSpace(span.Justification) ? "Top" : span.Justification;
            double appliedOffsetStartZ = this._mode == SpeckleExportMode.Analytical ? 0.0 : offsetStartZ;
            double appliedOffsetEndZ = this._mode == SpeckleExportMode.Analytical ? 0.0 : offsetEndZ;
            double startZ = beamTopZ.Value + appliedOffsetStartZ;
            double endZ = beamTopZ.Value + appliedOffsetEndZ;
            SpeckleGeometryWrapper geometryWrapper = null;
            if (this._mode == SpeckleExportMode.Physical && data.Catalog_SecondaryBeam != null && !string.IsNullOrEmpty(typeId))
            {
              SecondaryBeamCatalog secondaryBeamCatalog = data.Catalog_SecondaryBeam.FirstOrDefault(c => string.Equals(c.Type_ID, typeId, StringComparison.OrdinalIgnoreCase));
              if (secondaryBeamCatalog != null)
              {
                ValueTuple<double, double> dims = JustificationHelper.GetSectionDims(secondaryBeamCatalog);
                double width = dims.Item1;
                double depth = dims.Item2;
                if (width > 0.0 && depth > 0.0)
                {
                  double levelOffset = JustificationHelper.GetFloorLevelOffset(justification, depth, 1.0) - depth / 2.0;
                  if (secondaryBeamCatalog.Number_Of_Sections == "2" || secondaryBeamCatalog.Number_Of_Sections == "3")
                  {
                    ValueTuple<double, double> endDims = JustificationHelper.GetSectionDimsEnd(secondaryBeamCatalog);
                    double endWidth = endDims.Item1;
                    double endDepth = endDims.Item2;
                    if (endWidth > 0.0 && endDepth > 0.0)
                    {
                      double endLevelOffset = JustificationHelper.GetFloorLevelOffset(justification, endDepth, 1.0) - endDepth / 2.0;
                      geometryWrapper = CreateTaperedBeamBoxMeshGeometryWrapper(startX, startY, startZ + levelOffset, endX, endY, endZ + endLevelOffset, width, depth, endWidth, endDepth, rotation, path);
                    }
                  }
                  if (geometryWrapper == null)
                    geometryWrapper = CreateBeamBoxMeshGeometryWrapper(startX, startY, startZ + levelOffset, endX, endY, endZ + levelOffset, width, depth, rotation, path);
                }
              }
            }
            if (geometryWrapper == null)
              geometryWrapper = CreateLineGeometryWrapper(startX, startY, startZ, endX, endY, endZ, path);
            string objectName = string.IsNullOrEmpty(sb.Instance_ID) ? Guid.NewGuid().ToString() : string.Format("{0}#span{1}", sb.Instance_ID, splitIndex);
            DataObject dataObject = new DataObject()
            {
              name = objectName,
              displayValue = new List<Base>()
              {
                ((SpeckleWrapper) geometryWrapper).Base
              },
              properties = new Dictionary<string, object>()
              {
                ["mbp_member_type"] = "SecondaryBeam",
                ["mbp_floor"] = sb.Floor ?? "",
                ["mbp_parent_instance_id"] = sb.Instance_ID ?? "",
                ["mbp_parent_area_code"] = sb.Area_Code ?? "",
                ["mbp_parent_direction"] = sb.Direction ?? "X",
                ["mbp_parent_division"] = sb.Division,
                ["mbp_span_index"] = splitIndex,
                ["mbp_type_id"] = typeId,
                ["mbp_slab_type_id"] = slabTypeId,
                ["mbp_offset_start_z"] = offsetStartZ,
                ["mbp_offset_end_z"] = offsetEndZ,
                ["mbp_offset_slab_z"] = offsetSlabZ,
                ["mbp_rotation"] = rotation,
                ["mbp_justification"] = justification,
                ["mbp_joint_start"] = sb.Joint_Start ?? "Pin",
                ["mbp_joint_end"] = sb.Joint_End ?? "Pin",
                ["mbp_trailing_slab_type_id"] = splitIndex == sb.Division ? sb.Trailing_Slab_Type_ID ?? "" : "",
                ["mbp_trailing_offset_slab_z"] = splitIndex == sb.Division ? sb.Trailing_Offset_Slab_Z : 0.0,
                ["mbp_notes"] = splitIndex == 1 ? sb.Notes ?? "" : "",
                ["mbp_custom_properties_json"] = splitIndex == 1 ? MBPToSpeckleConverter.SerializeCustomProperties(sb.CustomProperties) : ""
              },
              applicationId = objectName
            };
            SpeckleDataObjectWrapper speckleDataObjectWrapper = new SpeckleDataObjectWrapper();
            ((SpeckleWrapper) speckleDataObjectWrapper).Base = dataObject;
            speckleDataObjectWrapper.DataObject = dataObject;
            speckleDataObjectWrapper.Geometries = new List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleGeometryWrapper>() { geometryWrapper };
            speckleDataObjectWrapper.Path = path;
            result.Add(speckleDataObjectWrapper);
            this._reporter.RecordSuccess("SecondaryBeams");
          }
        }
      }
    }
    return result;
  }
}
#endif
