using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fernsteuerung.Agent.Audit;
using Fernsteuerung.Agent.Clients;

namespace Fernsteuerung.Agent.Ui;

/// <summary>Eine Zeile im Verlauf.</summary>
internal sealed record HistoryRowItem(string Peer, string Address, System.Windows.Media.Brush Dot, string Detail);
