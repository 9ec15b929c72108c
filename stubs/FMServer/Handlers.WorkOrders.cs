// Stands in for the FM web service: work-order folders and lists, work orders, tickets, helpdesk, reports and QR codes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FM.Service;

namespace FMServer
{
    public partial class Server
    {
        // A work order whose malfunction was not corrected is still open: saving it in the editor closes it.
        static readonly WorkOrderStatusEnum[] closedStatuses = { WorkOrderStatusEnum.Completed, WorkOrderStatusEnum.Cancelled, WorkOrderStatusEnum.WorkMalfunctionCorrected };

        /// <summary>The status each work-order action leads to; actions not named here leave the status as it is.</summary>
        static readonly Dictionary<WorkOrderActionEnum, WorkOrderStatusEnum> statusAfter = new Dictionary<WorkOrderActionEnum, WorkOrderStatusEnum>
        {
            [WorkOrderActionEnum.SAVE_AND_ORDER] = WorkOrderStatusEnum.ORDERED,
            [WorkOrderActionEnum.Order] = WorkOrderStatusEnum.ORDERED,
            [WorkOrderActionEnum.SendWorkOrderToWarrantyOrInsuranceCompany] = WorkOrderStatusEnum.ORDERED,
            [WorkOrderActionEnum.ExternalApproveOrder] = WorkOrderStatusEnum.Accepted,
            [WorkOrderActionEnum.StartWork] = WorkOrderStatusEnum.Started,
            [WorkOrderActionEnum.Start] = WorkOrderStatusEnum.Started,
            [WorkOrderActionEnum.Stop] = WorkOrderStatusEnum.Stopped,
            [WorkOrderActionEnum.Ready] = WorkOrderStatusEnum.Ready,
            [WorkOrderActionEnum.WorkDone] = WorkOrderStatusEnum.Done,
            [WorkOrderActionEnum.Complete] = WorkOrderStatusEnum.Done,
            [WorkOrderActionEnum.SendToDispatcher] = WorkOrderStatusEnum.Done,
            [WorkOrderActionEnum.ItemIsCompletedExternal] = WorkOrderStatusEnum.Done,
            [WorkOrderActionEnum.Approve] = WorkOrderStatusEnum.Approved,
            [WorkOrderActionEnum.ApproveWithComment] = WorkOrderStatusEnum.ApprovedWithComment,
            [WorkOrderActionEnum.NeedsImprovement] = WorkOrderStatusEnum.Started,
            [WorkOrderActionEnum.RejectWithComment] = WorkOrderStatusEnum.Started,
            [WorkOrderActionEnum.Reject] = WorkOrderStatusEnum.Started,
            [WorkOrderActionEnum.RejectCompletion] = WorkOrderStatusEnum.Started,
            [WorkOrderActionEnum.EmployeeCompletionAcceptedByDispatcher] = WorkOrderStatusEnum.Completed,
            [WorkOrderActionEnum.Finish] = WorkOrderStatusEnum.Completed,
            [WorkOrderActionEnum.CompleteAndClose] = WorkOrderStatusEnum.Completed,
            [WorkOrderActionEnum.RejectAndClose] = WorkOrderStatusEnum.Cancelled,
            [WorkOrderActionEnum.Cancel] = WorkOrderStatusEnum.Cancelled,
            [WorkOrderActionEnum.RejectResponse] = WorkOrderStatusEnum.Registered,
            [WorkOrderActionEnum.Reopen] = WorkOrderStatusEnum.Registered
        };

        static readonly WorkOrderActionEnum[] editActions = { WorkOrderActionEnum.None, WorkOrderActionEnum.Create, WorkOrderActionEnum.SAVE, WorkOrderActionEnum.SAVE_AND_ORDER, WorkOrderActionEnum.SaveWo };

        void RegisterWorkOrderHandlers()
        {
            Register("GetWorkOrderFolders", args =>
            {
                foreach (var folder in State.Folders)
                    folder.Count = folder.IsHeader ? 0 : ItemsOf(folder).Count;
                return State.Folders;
            });
            Register("GetWorkOrdersForFolder", args => ItemsOf(FolderOf((int)args[0])));
            Register("GetWorkOrder", args => Visible(WorkOrderOf((int)args[0])));
            Register("GetTicket", args => Visible(TicketOf((int)args[0])));
            Register("GetPMReport", args => ReportOf((int)args[0], args[1].ToObject<CalbedexFmObjectTypeEnum>()));
            Register("GetOfflinePMFolder", args =>
            {
                var response = new ResponseOfflinePMFolder();
                foreach (var item in ItemsOf(FolderOf((int)args[0])))
                {
                    var report = ReportOf(item.MasterID, item.ObjectType);
                    response.Reports.Add(new OfflinePMReport
                    {
                        MasterID = item.MasterID,
                        ObjectType = item.ObjectType,
                        Report = report,
                        WorkOrderMobile = IsTicket(item.ObjectType) ? null : Visible(WorkOrderOf(item.MasterID)),
                        TicketMobile = IsTicket(item.ObjectType) ? Visible(TicketOf(item.MasterID)) : null
                    });
                    response.Photos.AddRange(report.BodyParts.SelectMany(b => b.Attachments).Select(a => a.RemoteFileUrl));
                }
                return response;
            });
            Register("PrintPdfReport", args =>
            {
                var type = args[1].ToObject<CalbedexFmObjectTypeEnum>();
                ReportOf((int)args[0], type);
                return Url + "files/report-" + type + "-" + (int)args[0] + ((bool)args[2] ? "-internal" : "") + ".pdf";
            });
            RegisterDownload("files/", name =>
            {
                if (!name.StartsWith("report-"))
                    return BlankPng();
                var parts = name.Substring("report-".Length).Replace(".pdf", "").Split('-');
                return Pdf(ReportOf(int.Parse(parts[1]), (CalbedexFmObjectTypeEnum)Enum.Parse(typeof(CalbedexFmObjectTypeEnum), parts[0])), parts.Length > 2);
            });

            Register("SaveWorkOrder", args => Visible(SaveWorkOrder(args[0].ToObject<WorkOrderMobile>())));
            Register("AddTimeConsumption", args =>
            {
                var consumption = args[0].ToObject<TimeConsumptionMobile>();
                var workOrder = WorkOrderOf(consumption.WorkOrderMasterID);
                AddTime(workOrder, consumption.Amount, consumption.TimeAccountMasterID, consumption.Description);
                AddHistory(CalbedexFmObjectTypeEnum.PMWO, workOrder.MasterID, "TimeConsumption: " + consumption.Amount + " min", new List<string> { consumption.TimeAccountName, consumption.Description }, 0);
                return true;
            });
            Register("SaveHelpDesk", args =>
            {
                var helpDesk = args[0].ToObject<HelpDeskMobile>();
                if (!State.Topics.Any(t => t.MasterId == helpDesk.TopicMasterId))
                    throw new FaultException("Validation", "Unknown topic: " + helpDesk.TopicMasterId);
                var ticket = new TicketMobile
                {
                    MasterID = State.NewMasterID(),
                    Description = helpDesk.Description,
                    TopicMasterId = helpDesk.TopicMasterId,
                    RelatedBuildingMasterID = helpDesk.RelatedBuildingMasterID,
                    RelatedRoomMasterID = helpDesk.RelatedRoomMasterID,
                    RelatedBuildingPartMasterID = helpDesk.RelatedBuildingPartMasterID
                };
                AddTicket(ticket, helpDesk.PlacementDescription, helpDesk.Photos.Count);
                return Visible(ticket);
            });
            Register("SaveTicket", args =>
            {
                var sent = args[0].ToObject<TicketMobile>();
                var action = args[1].ToObject<TicketMobileAction>();
                if (sent.MasterID == 0)
                {
                    sent.MasterID = State.NewMasterID();
                    AddTicket(sent, null, 0);
                    return Visible(sent);
                }
                var ticket = TicketOf(sent.MasterID);
                var lines = new List<string>();
                // A reopened ticket is sent as a rejection whose Action is Reopen: it is registered again.
                if (sent.Action == WorkOrderActionEnum.Reopen)
                    ticket.HDStatus = HelpDeskStatusEnum.Registered;
                else if (action == TicketMobileAction.RejectHelpDesk)
                {
                    ticket.HDStatus = HelpDeskStatusEnum.Rejected;
                    lines.Add(sent.InternalRejectionText);
                }
                else
                {
                    ticket.Description = sent.Description ?? ticket.Description;
                    ticket.TopicMasterId = sent.TopicMasterId;
                    if (sent.Action == WorkOrderActionEnum.Finish)
                        ticket.HDStatus = HelpDeskStatusEnum.Finished;
                }
                lines.Add(sent.MessageToReporter);
                AddHistory(CalbedexFmObjectTypeEnum.HelpDesk, ticket.MasterID, (sent.Action == WorkOrderActionEnum.None ? action.ToString() : sent.Action.ToString()) + ": " + ticket.HDStatus, lines, 0);
                return Visible(ticket);
            });

            Register("GetQrScanResult", args =>
            {
                var type = args[1].ToObject<CalbedexFmObjectTypeEnum>();
                var info = State.HelpdeskObjects.FirstOrDefault(o => o.MasterID == (int)args[0] && o.ObjectType == type);
                var result = new QrScanResult { HelpdeskObject = info };
                if (info == null)
                    return result;
                var settings = SettingsOf(CurrentUser);
                if (settings.HasBuildingPartsAccess && (type == CalbedexFmObjectTypeEnum.Asset || type == CalbedexFmObjectTypeEnum.BuildingPart))
                    result.Actions.Add(QrActionEnum.ShowAsset);
                if (info.AvailableTopicMasterIds.Any() && (settings.HasHelpdeskAccess || settings.AllowEditHelpDesk || settings.AllowEditPreventiveMaintenance))
                    result.Actions.Add(QrActionEnum.RegisterHelpdesk);
                if (settings.AllowEditPreventiveMaintenance && !settings.IsExternal)
                    result.Actions.Add(QrActionEnum.CreateWorkOrder);
                return result;
            });
            Register("GetDescriptionText", args => DescriptionOf(args[0].ToObject<PreventivePlanMobile>()));
        }

        static bool IsTicket(CalbedexFmObjectTypeEnum type)
        {
            return type == CalbedexFmObjectTypeEnum.HelpDesk || type == CalbedexFmObjectTypeEnum.Ticket || type == CalbedexFmObjectTypeEnum.TicketIssue;
        }

        FolderDefinition FolderOf(int folderID)
        {
            return State.Folders.FirstOrDefault(f => f.FolderID == folderID && !f.IsHeader) ?? throw new FaultException("NotFound", "No folder " + folderID);
        }

        WorkOrderMobile WorkOrderOf(int masterID)
        {
            return State.WorkOrders.FirstOrDefault(w => w.MasterID == masterID) ?? throw new FaultException("NotFound", "No work order " + masterID);
        }

        TicketMobile TicketOf(int masterID)
        {
            return State.Tickets.FirstOrDefault(t => t.MasterID == masterID) ?? throw new FaultException("NotFound", "No ticket " + masterID);
        }

        bool IsMine(WorkOrderMobile workOrder)
        {
            return CurrentUser.CompanyMasterID > 0 ? workOrder.AssignedCompanyMasterID == CurrentUser.CompanyMasterID : workOrder.AssignedUserMasterID == CurrentUser.MasterID;
        }

        /// <summary>The folder's rows: work orders by status (and owner), or tickets by status.</summary>
        List<WorkOrderCompactItem> ItemsOf(FolderDefinition folder)
        {
            if (IsTicket(folder.ObjectType))
                return State.Tickets.Where(t => folder.TicketStatuses.Contains(t.HDStatus)).Select(t => new WorkOrderCompactItem
                {
                    MasterID = t.MasterID,
                    ObjectType = CalbedexFmObjectTypeEnum.HelpDesk,
                    Title = State.Topics.FirstOrDefault(x => x.MasterId == t.TopicMasterId)?.Name ?? t.Description,
                    IdentificationField = "HD-" + t.MasterID,
                    Status = t.HDStatus.ToString(),
                    StatusInt = (int)t.HDStatus,
                    SortDate = State.History.Where(h => IsTicket(h.ObjectType) && h.MasterID == t.MasterID).Select(h => h.Date).FirstOrDefault(),
                    Placement = PlaceOf(t.RelatedBuildingMasterID, t.RelatedRoomMasterID),
                    HelpDeskDescription = t.Description,
                    HelpDeskReporter = t.ReporterName,
                    RelatedBuildingMasterIDs = new List<int> { t.RelatedBuildingMasterID },
                    RelatedEstateMasterIDs = EstatesOf(t.RelatedBuildingMasterID)
                }).ToList();
            var statuses = folder.Statuses.Any() ? folder.Statuses : Enum.GetValues(typeof(WorkOrderStatusEnum)).Cast<WorkOrderStatusEnum>().Except(closedStatuses).ToList();
            return State.WorkOrders.Where(w => statuses.Contains(w.Status) && (!folder.OnlyMine || IsMine(w)) && (!folder.Overdue || w.EndDate < DateTime.Now)).Select(w => new WorkOrderCompactItem
            {
                MasterID = w.MasterID,
                ObjectType = CalbedexFmObjectTypeEnum.PMWO,
                Title = w.Name,
                IdentificationField = "WO-" + w.MasterID,
                Status = w.Status.ToString(),
                StatusInt = (int)w.Status,
                PriorityInt = (int)w.Priority,
                SortDate = w.EndDate,
                WorkOrderDate = w.EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Placement = PlaceOf(w.RelatedBuildingMasterID, w.RelatedRoomMasterID),
                ResponsibleUser = State.Organisation.SectionUsers.FirstOrDefault(u => u.MasterID == w.AssignedUserMasterID)?.Name,
                ResponsibleCompany = State.Organisation.ExternalExecutors.FirstOrDefault(c => c.MasterID == w.AssignedCompanyMasterID)?.Name,
                RelatedBuildingMasterIDs = new List<int> { w.RelatedBuildingMasterID },
                RelatedEstateMasterIDs = EstatesOf(w.RelatedBuildingMasterID),
                Latitude = w.Latitude,
                Longitude = w.Longitude
            }).ToList();
        }

        /// <summary>The estate of the building (none when the item is on no known building).</summary>
        List<int> EstatesOf(int buildingMasterID)
        {
            return State.Buildings.Where(b => b.MasterID == buildingMasterID).Select(b => b.EstateMasterID).ToList();
        }

        string PlaceOf(int buildingMasterID, int roomMasterID)
        {
            var names = State.HelpdeskObjects.Where(o => o.ObjectType == CalbedexFmObjectTypeEnum.Building && o.MasterID == buildingMasterID
                || o.ObjectType == CalbedexFmObjectTypeEnum.RoomMasterRecord && o.MasterID == roomMasterID).Select(o => o.Name);
            return string.Join(", ", names);
        }

        /// <summary>
        /// The object as the signed-in user sees it: editable while the user holds the edit right, and, closed, only to
        /// staff, who may reopen it.
        /// </summary>
        WorkOrderMobile Visible(WorkOrderMobile workOrder)
        {
            var settings = SettingsOf(CurrentUser);
            workOrder.MinutesRegistered = MinutesOf(workOrder);
            workOrder.RelatedHelpDeskMasterIDs ??= new List<int>();
            workOrder.IsEditable = (!closedStatuses.Contains(workOrder.Status) || !settings.IsExternal) && (settings.AllowEditPreventiveMaintenance || settings.IsExternal && IsMine(workOrder));
            workOrder.HelpdeskInfos = State.Tickets.Where(t => workOrder.RelatedHelpDeskMasterIDs.Contains(t.MasterID))
                .Select(t => State.HelpdeskObjects.FirstOrDefault(o => o.MasterID == (t.RelatedBuildingPartMasterID > 0 ? t.RelatedBuildingPartMasterID : t.RelatedRoomMasterID > 0 ? t.RelatedRoomMasterID : t.RelatedBuildingMasterID)))
                .Where(o => o != null).ToList();
            return workOrder;
        }

        TicketMobile Visible(TicketMobile ticket)
        {
            var settings = SettingsOf(CurrentUser);
            ticket.IsEditable = new[] { HelpDeskStatusEnum.Registered, HelpDeskStatusEnum.Stopped, HelpDeskStatusEnum.Finished, HelpDeskStatusEnum.Rejected }.Contains(ticket.HDStatus)
                && (settings.AllowEditHelpDesk || settings.AllowEditPreventiveMaintenance);
            return ticket;
        }

        /// <summary>Applies a sent work order: a new one is registered, an edit (also an order whose malfunction was not corrected, closed from its editor) takes the sent fields, and the action moves the status.</summary>
        WorkOrderMobile SaveWorkOrder(WorkOrderMobile sent)
        {
            var workOrder = sent;
            if (sent.MasterID == 0)
            {
                workOrder.MasterID = State.NewMasterID();
                if (sent.Status == WorkOrderStatusEnum.None || sent.Status == WorkOrderStatusEnum.WorkNewRegistered)
                    workOrder.Status = WorkOrderStatusEnum.Registered;
                State.WorkOrders.Add(workOrder);
                foreach (var ticket in State.Tickets.Where(t => sent.RelatedHelpDeskMasterIDs?.Contains(t.MasterID) == true))
                    ticket.HDStatus = HelpDeskStatusEnum.Started;
            }
            else if (editActions.Contains(sent.Action) || sent.Action == WorkOrderActionEnum.CompleteAndClose && WorkOrderOf(sent.MasterID).Status == WorkOrderStatusEnum.WorkMalfunctionNotCorrected)
            {
                var index = State.WorkOrders.IndexOf(WorkOrderOf(sent.MasterID));
                if (sent.Status == WorkOrderStatusEnum.None)
                    workOrder.Status = State.WorkOrders[index].Status;
                State.WorkOrders[index] = workOrder;
            }
            else
            {
                workOrder = WorkOrderOf(sent.MasterID);
                if (closedStatuses.Contains(workOrder.Status) && sent.Action != WorkOrderActionEnum.Reopen)
                    throw new FaultException("Closed", "Work order " + sent.MasterID + " is closed");
                if (sent.Action == WorkOrderActionEnum.AssignToUser)
                    workOrder.AssignedCompanyUserMasterID = sent.AssignedCompanyUserMasterID;
                if (sent.Action == WorkOrderActionEnum.RejectResponse)
                    workOrder.AssignedCompanyMasterID = 0;
                if (sent.Action == WorkOrderActionEnum.ExternalApproveOrder)
                    workOrder.ExecutionDate = sent.ExecutionDate;
            }
            if (statusAfter.TryGetValue(sent.Action, out var status))
                workOrder.Status = status;
            AddHistory(CalbedexFmObjectTypeEnum.PMWO, workOrder.MasterID, sent.Action + ": " + workOrder.Status,
                new List<string> { sent.CompletionMessage, sent.MessageToCustomer, sent.MessageToExternal, sent.MessageToReporter }, sent.Photos?.Count ?? 0);
            // An edit sends back the total it read; an action sends the minutes spent on it.
            if (sent.MinutesRegistered > 0 && !editActions.Contains(sent.Action))
                AddTime(workOrder, sent.MinutesRegistered, sent.TimeAccountMasterID, sent.Action.ToString());
            return workOrder;
        }

        int MinutesOf(WorkOrderMobile workOrder)
        {
            return State.TimeConsumptions.Where(t => t.WorkOrderMasterID == workOrder.MasterID).Sum(t => t.Amount);
        }

        void AddTime(WorkOrderMobile workOrder, int minutes, int timeAccountMasterID, string description)
        {
            var account = State.TimeAccounts.FirstOrDefault(a => a.MasterID == timeAccountMasterID);
            State.TimeConsumptions.Add(new TimeConsumptionMobile
            {
                WorkOrderMasterID = workOrder.MasterID,
                TimeAccountMasterID = timeAccountMasterID,
                TimeAccountName = account?.Name,
                Amount = minutes,
                Description = description
            });
        }

        /// <summary>Adds a new ticket, reported by the signed-in user.</summary>
        void AddTicket(TicketMobile ticket, string placementDescription, int photoCount)
        {
            ticket.HDStatus = HelpDeskStatusEnum.Registered;
            ticket.ReporterName = CurrentUser.Name;
            ticket.ReporterEmail = CurrentUser.Email;
            ticket.ContactPersons = new List<MobileContactPerson> { new MobileContactPerson { MasterID = CurrentUser.MasterID, ContactType = ContactTypeEnum.Reporter, Name = CurrentUser.Name, Email = CurrentUser.Email } };
            State.Tickets.Add(ticket);
            AddHistory(CalbedexFmObjectTypeEnum.HelpDesk, ticket.MasterID, "Registered", new List<string> { ticket.Description, placementDescription }, photoCount);
        }

        void AddHistory(CalbedexFmObjectTypeEnum type, int masterID, string title, List<string> lines, int photoCount)
        {
            State.History.Add(new HistoryEntry
            {
                ObjectType = type,
                MasterID = masterID,
                Date = DateTime.UtcNow,
                UserName = CurrentUser.Name,
                Title = title,
                Lines = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList(),
                PhotoCount = photoCount
            });
        }

        ViewReport ReportOf(int masterID, CalbedexFmObjectTypeEnum type)
        {
            var ticket = IsTicket(type);
            var report = new ViewReport();
            var header = new ViewReportHeader();
            report.Headers.Add(header);
            if (ticket)
            {
                var t = TicketOf(masterID);
                report.IdentificationField = "HD-" + t.MasterID;
                report.TitleField = State.Topics.FirstOrDefault(x => x.MasterId == t.TopicMasterId)?.Name;
                header.Title = "Ticket";
                header.ReportColumnA.Add(Line("Status", t.HDStatus.ToString()));
                header.ReportColumnA.Add(Line("Description", t.Description));
                header.ReportColumnB.Add(Line("Placement", PlaceOf(t.RelatedBuildingMasterID, t.RelatedRoomMasterID)));
                header.ReportColumnB.Add(Line("Reporter", t.ReporterEmail, ReportLineTypeEnum.Email, t.ReporterEmail));
                report.Placement = PlacementOf(t.RelatedBuildingMasterID, t.FloorMasterID, t.DrawingMasterID, t.MapX, t.MapY);
            }
            else
            {
                var w = WorkOrderOf(masterID);
                report.IdentificationField = "WO-" + w.MasterID;
                report.TitleField = w.Name;
                header.Title = "Work order";
                header.ReportColumnA.Add(Line("Status", w.Status.ToString()));
                header.ReportColumnA.Add(Line("Priority", w.Priority.ToString()));
                header.ReportColumnA.Add(Line("Deadline", w.EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                header.ReportColumnA.Add(Line("Description", w.Description));
                header.ReportColumnB.Add(Line("Placement", PlaceOf(w.RelatedBuildingMasterID, w.RelatedRoomMasterID)));
                if (State.Assets.FirstOrDefault(a => a.MasterID == w.RelatedBuildingPartMasterID) is AssetMobile asset)
                    header.ReportColumnB.Add(Line("Asset", asset.Name, ReportLineTypeEnum.Asset, masterIDs: new List<int> { asset.MasterID }));
                header.ReportColumnB.Add(Line("Responsible", State.CompanyUsers.FirstOrDefault(u => u.MasterID == w.AssignedCompanyUserMasterID)?.Name
                    ?? State.Organisation.SectionUsers.FirstOrDefault(u => u.MasterID == w.AssignedUserMasterID)?.Name));
                header.ReportColumnB.Add(Line("Time registered", MinutesOf(w) + " min"));
                report.Placement = PlacementOf(w.RelatedBuildingMasterID, w.FloorMasterID, w.DrawingMasterID, w.MapX, w.MapY);
            }
            var entries = State.History.Where(h => IsTicket(h.ObjectType) == ticket && h.MasterID == masterID).OrderByDescending(h => h.Date);
            foreach (var entry in entries)
                report.BodyParts.Add(new ViewReportBodyPart
                {
                    EntryTitle = entry.Title + " (" + entry.UserName + ")",
                    EntryDateString = entry.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    ReportLines = entry.Lines.Select(l => Line("", l)).ToList(),
                    Attachments = Enumerable.Range(1, entry.PhotoCount).Select(n => new ViewCommentAttachmentBase
                    {
                        RemoteFileName = "Photo " + n,
                        RemoteFileUrl = Url + "files/photo-" + masterID + "-" + entry.Date.Ticks + "-" + n + ".png",
                        FileExtension = ".png"
                    }).ToList()
                });
            return report;
        }

        static ViewReportPlacement PlacementOf(int buildingMasterID, int floorMasterID, int drawingMasterID, double x, double y)
        {
            if (drawingMasterID <= 0 || double.IsNaN(x))
                return null;
            return new ViewReportPlacement { HasAccess = true, BuildingMasterID = buildingMasterID, FloorMasterID = floorMasterID, DrawingMasterID = drawingMasterID, MapPositionX = x, MapPositionY = y };
        }

        /// <summary>"Every 2 weeks on Monday, Thursday from 2027-01-04 until 2027-06-30", in words from the plan.</summary>
        static string DescriptionOf(PreventivePlanMobile plan)
        {
            if (plan == null || plan.IntervalType == PlanIntervalMobileTypeEnum.Never)
                return "";
            var unit = plan.IntervalType.ToString().ToLowerInvariant();
            var text = plan.Interval > 1 ? "Every " + plan.Interval + " " + unit + "s" : "Every " + unit;
            switch (plan.IntervalType)
            {
                case PlanIntervalMobileTypeEnum.Week:
                    var days = (plan.Weekdays ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => ((DayOfWeek)(int.Parse(d) % 7)).ToString()).ToList();
                    if (days.Any())
                        text += " on " + string.Join(", ", days);
                    break;
                case PlanIntervalMobileTypeEnum.Month:
                    text += " on day " + plan.MonthRepeatOnDay;
                    break;
                case PlanIntervalMobileTypeEnum.Year:
                    text += " on " + CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(Math.Max(1, plan.YearRepeatOnMonth)) + " " + plan.YearRepeatOnDayOfMonth;
                    break;
            }
            text += " from " + plan.StartDateUTC.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (plan.EndDateUTC.HasValue)
                text += " until " + plan.EndDateUTC.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return text;
        }

        /// <summary>A one-page PDF listing the report's lines (internal prints include the entries' texts).</summary>
        static byte[] Pdf(ViewReport report, bool isInternal)
        {
            var lines = new List<string> { report.IdentificationField + " " + report.TitleField };
            lines.AddRange(report.Headers.SelectMany(h => h.ReportColumnA.Concat(h.ReportColumnB)).Select(l => l.Key + ": " + l.Value));
            lines.AddRange(report.BodyParts.SelectMany(b => new[] { b.EntryDateString + " " + b.EntryTitle }.Concat(isInternal ? b.ReportLines.Select(l => "  " + l.Value) : new string[0])));
            var content = "BT /F1 11 Tf 50 800 Td 14 TL " + string.Concat(lines.Select(l => "(" + (l ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") ' ")) + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString());
        }
    }
}
