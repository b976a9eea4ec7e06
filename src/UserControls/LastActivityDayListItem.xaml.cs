/*
 * Holds an editable list of per-channel last-activity dates and reports how it differs from the
 * set it was loaded with. Initialize keeps a copy of the incoming entities as a snapshot and fills
 * the bound Entities collection. Row controls then edit dates in place or remove entities through
 * their events. GetDifference compares the current collection with the snapshot by chrdsid, and
 * IsModified reduces that comparison to a yes-or-no answer.
 */
using CampaignEditor.Helpers;
using Database.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.UserControls;

public partial class LastActivityDayListItem : UserControl
{
    /// <summary>
    /// Snapshot of chrdsid and date taken in Initialize; it stays null until Initialize runs.
    /// </summary>
    private HashSet<LastActivityDayEntity>? initialEntities;
    private DateTime _defaultDate;

    /// <summary>
    /// Bound list shown by the rows; its entities are the same objects the row controls edit.
    /// </summary>
    public ObservableRangeCollection<LastActivityDayEntity> Entities { get; set; } = new ObservableRangeCollection<LastActivityDayEntity>();

    public LastActivityDayListItem()
    {
        InitializeComponent();
        // Binding to itself lets bindings in this control resolve against its own properties, such
        // as Entities.
        this.DataContext = this;
    }

    public void Initialize(IEnumerable<LastActivityDayEntity> entities, DateTime defaultDate)
    {
        _defaultDate = defaultDate;
        // New objects are made so that date edits applied to the bound entities by
        // Item_UpdatedDate do not reach the snapshot, which GetDifference needs in order to detect
        // changed dates.
        initialEntities = entities.Select(e => new LastActivityDayEntity { chrdsid = e.chrdsid, date = e.date }).ToHashSet();
        Entities.ReplaceRange(entities);
    }

    public void AddEntities(IEnumerable<LastActivityDayEntity> entities)
    {
        // Matching current items are removed first and then every incoming item is appended, so an
        // incoming entity replaces an equal one and moves to the end of the list; ToList copies
        // the matches so the collection is not changed while it is enumerated.
        foreach (var item in Entities.Where(e => entities.Contains(e)).ToList())
        {
            RemoveEntity(item);
        }
        Entities.AddRange(entities);
    }

    public (HashSet<LastActivityDayEntity>, HashSet<LastActivityDayEntity>, HashSet<LastActivityDayEntity>) GetDifference()
    {
        HashSet<LastActivityDayEntity> deleted = new();
        HashSet<LastActivityDayEntity> added = new();
        HashSet<LastActivityDayEntity> updated = new();

        // With nothing current and no snapshot there is nothing to compare, so empty sets come
        // back at once.
        if (Entities.Count() == 0)
        {
            if (initialEntities == null || initialEntities.Count() == 0)
            {
                return (deleted, added, updated);
            }
        }

        // Both lookups are keyed by chrdsid, so two entities with the same chrdsid make
        // ToDictionary throw. Example: snapshot A and B, current B with a new date and C, gives B
        // in updated, A in deleted and C in added.
        var currentEntities = Entities.ToDictionary(e => e.chrdsid);
        var initialEntitiesDictionary = initialEntities!.ToDictionary(e => e.chrdsid);

        foreach (var initialEntity in initialEntities!)
        {
            if (currentEntities.TryGetValue(initialEntity.chrdsid, out var e))
            {
                // exists in both collections
                if (e.date != initialEntity.date)
                {
                    // The current object goes into updated so its new date is reported, while
                    // deleted receives the snapshot copy.
                    updated.Add(e);
                }
            }
            else
            {
                // exists in the first collection but not in the second collection, i.e. deleted
                deleted.Add(initialEntity);
            }
        }

        foreach (var e in Entities)
        {
            if (!initialEntitiesDictionary.ContainsKey(e.chrdsid))
            {
                added.Add(e);
            }
        }

        return (added, deleted, updated);
    }

    private void Item_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded runs again each time the row is shown, so the handlers are removed before they
        // are added.
        LastActivityDayItem item = (LastActivityDayItem)((Grid)sender).Children[0];
        LastActivityDayEntity entity = (LastActivityDayEntity)item.DataContext;
        item.tbChannel.Text = entity.chname;
        item.SetDate(entity.date.Year, entity.date.Month, entity.date.Day);
        item.UpdatedDate -= Item_UpdatedDate;
        item.UpdatedDate += Item_UpdatedDate;
        item.DeletedItem -= btnDelete_Click;
        item.DeletedItem += btnDelete_Click;
    }

    private void Item_UpdatedDate(object? sender, CheckDateEventArgs e)
    {
        LastActivityDayEntity entity = (LastActivityDayEntity)((LastActivityDayItem)sender!).DataContext;
        // Writes straight into the bound entity with the time set to midnight, so GetDifference
        // later sees the change against the snapshot.
        entity.date = e.date.ToDateTime(TimeOnly.MinValue);
    }

    private void btnDelete_Click(object? sender, EventArgs e)
    {
        LastActivityDayItem item = (LastActivityDayItem)sender!;
        LastActivityDayEntity entity = (LastActivityDayEntity)item.DataContext;
        RemoveEntity(entity);
    }

    private void RemoveEntity(LastActivityDayEntity entity)
    {
        Entities.Remove(entity);
    }

    public bool IsModified()
    {
        var (added, deleted, updated) = GetDifference();
        // A single added, deleted or updated entity is enough to count as a modification.
        return added.Count() + deleted.Count() + updated.Count() > 0;
    }
}
