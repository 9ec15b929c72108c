/*
 * Work orders grouped under one heading, with a distance label and numeric distance for ordering
 * groups.
 */
using System.Collections.Generic;
using FM.Service;

namespace FMApp.PreventiveMaintenance.ViewModels
{
    public class WorkOrderItemGroup : List<WorkOrderCompactItem>
    {
        public string Name { get; set; }
        public string DistanceText { get; set; }
        public double Distance { get; set; }
    }
}
