/*
 * Tracks which editor entity holds each grid cell, in two tiers: reservations and occupancy. Each
 * tier keeps a pair of dictionaries, one from entity to its point list and one from point to
 * entity. AddToDictionary and RemoveFromDictionary keep each pair in step and dispatch a change
 * message unless dispatch is paused. An entity is normally reserved first and then passed to
 * Occupy, which moves its points from the reservation tier into occupancy and takes those cells
 * from any other occupant. Lookups by position check reservations before occupancy.
 */
using Melvezo;
using System.Collections.Generic;
using UnityEngine;

namespace LodeRunner
{
	public class EditorOccupancyMap : ResettableEntity
	{
		/// <summary>
		/// Carries the entity that changed and the cells affected: both its previous and new cells
		/// for an add, or its released cells for a removal.
		/// </summary>
		public class PointIListMessage : MessageBase
		{
			public EditorEntity Entity;
			public PointIList Points = new PointIList();
		}
		public class ReservationStateChanged : PointIListMessage {}
		public class OccupancyStateChanged : PointIListMessage {}

		private bool isPaused;
		private Dictionary<EditorEntity, PointIList> reservation = new Dictionary<EditorEntity, PointIList>();
		/// <summary>
		/// Reverse index of reservation; each cell maps to a single reserving entity.
		/// </summary>
		private Dictionary<PointI, EditorEntity> reservationPoints = new Dictionary<PointI, EditorEntity>(PointIEqualityComparer.Default);
		private Dictionary<EditorEntity, PointIList> occupancy = new Dictionary<EditorEntity, PointIList>();
		private Dictionary<PointI, EditorEntity> occupancyPoints = new Dictionary<PointI, EditorEntity>(PointIEqualityComparer.Default);

		/// <summary>
		/// One message instance per operation, reused on every call. Its Points and Entity are
		/// overwritten each time, so a listener that keeps the object sees later changes.
		/// </summary>
		private ReservationStateChanged reservationStateChangedMsgForReserve = new ReservationStateChanged();
		private ReservationStateChanged reservationStateChangedMsgForCancel = new ReservationStateChanged();
		private OccupancyStateChanged occupancyStateChangedMsgForOccupy = new OccupancyStateChanged();
		private OccupancyStateChanged occupancyStateChangedMsgForUnoccupy = new OccupancyStateChanged();

		protected override bool OnSetup()
		{
			return true;
		}

		protected override void OnCleanup()
		{
			reservation.Clear();
			reservationPoints.Clear();
			occupancy.Clear();
			occupancyPoints.Clear();
		}

		public void Reserve(EditorEntity entity, PointIList points)
		{
			// An entity that already occupies cells cannot also reserve; the call logs the error
			// and changes nothing.
			if(occupancy.ContainsKey(entity))
			{
				Debug.LogError("Entity already occupied.");
				return;
			}
			AddToDictionary(entity, points, reservation, reservationPoints, reservationStateChangedMsgForReserve);
		}
		public void Cancel(EditorEntity entity)
		{
			RemoveFromDictionary(entity, reservation, reservationPoints, reservationStateChangedMsgForCancel);
		}
		public PointIList GetReservedPoints(EditorEntity entity)
		{
			if(reservation.ContainsKey(entity))
			{
				return reservation[entity];
			}
			return null;
		}
		public EditorEntity GetReserveEntityAt(PointI pos)
		{
			if(reservationPoints.ContainsKey(pos))
			{
				return reservationPoints[pos];
			}
			return null;
		}
		public void Occupy(EditorEntity entity)
		{
			// Points come from the reservation if there is one, otherwise from the entity's
			// current occupancy, so calling Occupy on an already occupied entity re-applies its
			// own cells.
			PointIList pointsToOccupy = GetReservedPoints(entity);
			if(pointsToOccupy != null)
			{
				// Only the entity key is dropped here; the per-cell reservation entries are
				// removed in the loop below.
				reservation.Remove(entity);
			}
			else
			{
				pointsToOccupy = GetOccupiedPoints(entity);
			}
			if(pointsToOccupy == null)
			{
				Debug.LogError("Reservation is required before occupancy.");
				return;
			}
			foreach(var pointToOccupy in pointsToOccupy)
			{
				reservationPoints.Remove(pointToOccupy);

				// A cell held by a different occupant is taken from it, both in the reverse index
				// and in its point list, so the later Add does not meet a duplicate key. The old
				// occupant keeps its other cells and gets no message.
				if(occupancyPoints.ContainsKey(pointToOccupy))
				{
					var oldOccupant = occupancyPoints[pointToOccupy];
					if(oldOccupant != entity)
					{
						occupancyPoints.Remove(pointToOccupy);
						occupancy[oldOccupant].Remove(pointToOccupy);
					}
				}
			}
			AddToDictionary(entity, pointsToOccupy, occupancy, occupancyPoints, occupancyStateChangedMsgForOccupy);
		}
		public void Unoccupy(EditorEntity entity)
		{
			RemoveFromDictionary(entity, occupancy, occupancyPoints, occupancyStateChangedMsgForUnoccupy);
		}
		public PointIList GetOccupiedPoints(EditorEntity entity)
		{
			if(occupancy.ContainsKey(entity))
			{
				return occupancy[entity];
			}
			return null;
		}
		public EditorEntity GetOccupiedEntityAt(PointI pos)
		{
			if(occupancyPoints.ContainsKey(pos))
			{
				return occupancyPoints[pos];
			}
			return null;
		}
		public PointIList GetReservedOrOccupiedPoints(EditorEntity entity)
		{
			return GetReservedPoints(entity) ?? GetOccupiedPoints(entity);
		}
		public EditorEntity GetEntityAt(PointI pos)
		{
			// Reservation wins when a cell is reserved by one entity and occupied by another.
			return GetReserveEntityAt(pos) ?? GetOccupiedEntityAt(pos);
		}
		public T GetEntityAt<T>(PointI pos) where T : EditorEntity
		{
			return GetEntityAt(pos) as T;
		}
		public bool IsThere<T>(PointI pos) where T : EditorEntity
		{
			return (GetEntityAt<T>(pos) != null);
		}
		public bool IsEmpty(PointI pos)
		{
			return (GetEntityAt(pos) == null);
		}
		/// <summary>
		/// While paused the maps still change but no messages are sent, and nothing is replayed on
		/// resume.
		/// </summary>
		public void PauseDispatch()
		{
			isPaused = true;
		}
		public void ResumeDispatch()
		{
			isPaused = false;
		}
		/// <summary>
		/// Moves every cell of e by delta in place, in both tiers, without sending a message. Old
		/// reverse entries are removed only where they still point to e. New ones are written with
		/// AddOrUpdate, which overwrites any other entity at the target cell. Example: cells (1,1)
		/// and (1,2) with delta (2,0) become (3,1) and (3,2).
		/// </summary>
		public void Shift(EditorEntity e, PointI delta)
		{
			if(reservation.ContainsKey(e))
			{
				var points = reservation[e];
				for(int i = 0; i < points.Count; i++)
				{
					var p = points[i];
					//Remove old.
					if(reservationPoints.ContainsKey(p) && reservationPoints[p] == e)
					{
						reservationPoints.Remove(p);
					}
				}
				// Removal runs as a separate pass first, so a shifted cell landing on another of
				// e's old cells is not deleted afterwards.
				for(int i = 0; i < points.Count; i++)
				{
					//Add new.
					points[i] += delta;
					reservationPoints.AddOrUpdate(points[i], e);
				}
			}
			if(occupancy.ContainsKey(e))
			{
				var points = occupancy[e];
				for(int i = 0; i < points.Count; i++)
				{
					var p = points[i];
					//Remove old.
					if(occupancyPoints.ContainsKey(p) && occupancyPoints[p] == e)
					{
						occupancyPoints.Remove(p);
					}
				}
				for(int i = 0; i < points.Count; i++)
				{
					//Add new.
					points[i] += delta;
					occupancyPoints.AddOrUpdate(points[i], e);
				}
			}
		}

		/// <summary>
		/// Replaces the entity's cells in one tier. The message collects its old cells and then the
		/// new ones without duplicates, so listeners can refresh both. The entity's existing list
		/// object is kept and refilled, unless the caller passed that same list, in which case it
		/// is left as is. Each new cell goes into pointToEntity with Add, which throws if another
		/// entity already holds it in this tier.
		/// </summary>
		private void AddToDictionary(EditorEntity entity, PointIList points, Dictionary<EditorEntity, PointIList> entityToPoints, Dictionary<PointI, EditorEntity> pointToEntity, PointIListMessage msg)
		{
			msg.Points.Clear();
			PointIList pointIList;
			if(entityToPoints.ContainsKey(entity))
			{
				pointIList = entityToPoints[entity];
				foreach(var pos in pointIList)
				{
					pointToEntity.Remove(pos);
					msg.Points.AddIfNotExist(pos);
				}
				if(pointIList != points)
				{
					pointIList.Clear();
				}
			}
			else
			{
				pointIList = new PointIList();
				entityToPoints.Add(entity, pointIList);
			}

			//エディタの各エンティティはPointIの使い回しだったが、
			//やめて、PointIList内のPointIをここで新しく追加するように変更。
			//理由は、MoveCommandで実体のポインタ（pointIListの要素数）を使ってUndo用のバッファを管理しているため。
			foreach(var pos in points)
			{
				//newパターン
				if(pointIList != points)
				{
					pointIList.Add(pos);
				}
				pointToEntity.Add(pos, entity);
				if(!msg.Points.Contains(pos))
				{
					msg.Points.AddIfNotExist(pos);
				}
			}
			msg.Entity = entity;
			if(!isPaused)
			{
				msg.Dispatch();
			}
		}

		private void RemoveFromDictionary(EditorEntity entity, Dictionary<EditorEntity, PointIList> entityToPoints, Dictionary<PointI, EditorEntity> pointToEntity, PointIListMessage msg)
		{
			// An entity not in the tier still produces a message, with an empty point list.
			msg.Points.Clear();
			if(entityToPoints.ContainsKey(entity))
			{
				var pointIList = entityToPoints[entity];
				foreach(var pos in pointIList)
				{
					pointToEntity.Remove(pos);
					msg.Points.Add(pos);
				}
				entityToPoints.Remove(entity);
			}
			msg.Entity = entity;
			if(!isPaused)
			{
				msg.Dispatch();
			}
		}
	}
}
