/*
 * Declares plain data holders for a status display, with defaults but no behaviour. StatusView
 * carries the strings, glyph, colour, percentage, card rows and clickable links for one rendering.
 * StatusFacts gathers the state, wait kind, timestamps, problem details, room figures and recent
 * activity. CardRow and StatusLink are the element types of StatusView's two lists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Reflection;
using System.Media;
using System.Collections.Generic;

[assembly: AssemblyVersionAttribute("3.0.4.0")]

namespace Teltalor {
    class CardRow {
        public GlyphKind Glyph;
        public Color Colour;
        public string Text;
        public string Meta;
        public bool Bold;
    }

    class StatusLink {
        public string Text;
        public Action Click;
        public StatusLink(string text, Action click) {
            Text = text;
            Click = click;
        }
    }

    class StatusView {
        public TrayState State;
        public string Headline = "";
        public string Subline = "";
        public GlyphKind Glyph;
        public Color Colour;
        public int Percent = 100;
        public int Flow;
        public string Detail = "";
        public string CardTitle = "";
        /// <summary>
        /// Rows and Links, like Pending and Recent in StatusFacts, start as empty lists, so they
        /// can be added to or looped over without a null check.
        /// </summary>
        public List<CardRow> Rows = new List<CardRow>();
        public string CardFooter = "";
        public bool CardViewAll;
        public bool ProblemCard;
        public string ProblemPath;
        public string ProblemName = "";
        public string ProblemWhy = "";
        public string ProblemWhere = "";
        /// <summary>
        /// RetryText and SecondText start with default wording, so a view that never sets them
        /// still has labels.
        /// </summary>
        public string RetryText = "Try again now";
        public string SecondText = "Show the file";
        public bool SecondIsLog;
        public bool SecondIsChoose;
        public bool FirstIsChoose;
        public bool MeaningCard;
        public string Meaning = "";
        public string OnThisPc = "";
        public List<StatusLink> Links = new List<StatusLink>();
        public bool FirstIsRestart;
        public bool SecondIsRetry;
        public string SignedIn = "";
        public string VersionLine = "";
    }

    class StatusFacts {
        public TrayState State = TrayState.Starting;
        public WaitKind Wait = WaitKind.None;
        public SyncActivity.Snapshot Moving;
        public SyncProgress Progress;
        public FirstCopyView FirstCopy;
        public bool RunIsRebuild;
        public bool RunForDrive;
        public bool PendingForce;
        /// <summary>
        /// DateTime.MinValue marks a time not yet set; Words.Ago renders it as "not yet" and
        /// Words.In as "soon".
        /// </summary>
        public DateTime LastDriveReadUtc = DateTime.MinValue;
        public DateTime NextTickUtc = DateTime.MinValue;
        public DateTime SyncStartedUtc = DateTime.MinValue;
        public string ProblemText;
        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public string[] ProblemFiles = new string[0];
        public ProblemKind ProblemKind = ProblemKind.Generic;
        public DateTime ProblemSinceLocal = DateTime.MinValue;
        public DateTime AnswerUtc = DateTime.MinValue;
        public DateTime DriveChangeSeenUtc = DateTime.MinValue;
        public DateTime QuietAtUtc = DateTime.MinValue;
        public int QuietSeconds = 15;
        public DateTime NextSyncUtc = DateTime.MinValue;
        public List<ChangeCheck.PendingChange> Pending = new List<ChangeCheck.PendingChange>();
        public bool ChangeList;
        public long RoomFree = -1;
        public string DiskLabel = "";
        public long RoomStop;
        public long RoomComfort;
        public List<ActivityItem> Recent = new List<ActivityItem>();
        public string OnThisPc = "";
        public string User = "";
        public string SyncFolder = "";
        public bool AutoUpdate;
    }
}
