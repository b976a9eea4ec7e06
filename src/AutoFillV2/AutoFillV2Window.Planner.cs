/*
 * Sets up the AI Planner window and loads its data when the window opens. The constructor keeps
 * the sales editor, main window, data adapter and database manager, and builds the engine from the
 * adapter and manager. Loading waits for the Loaded event. That handler marks the sales editor as
 * running, registers a cancellable stage task and awaits the engine's data load, using the sales
 * editor's query values and the confidence floor. Its finally block ends the stage task and clears
 * the running state and cursor, whether the load succeeded or threw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CampaignEditor.Data;
using Npgsql;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    /// <summary>
    /// One selectable option row. A new row starts selected, with Minimum direction and a target
    /// percentage of zero until one is assigned.
    /// </summary>
    private sealed class DimensionRowState
    {
        public string Key { get; init; }
        public string DisplayName { get; init; }
        public bool IsSelected { get; set; } = true;
        public AutoFillV2ConstraintDirection Direction { get; set; } = AutoFillV2ConstraintDirection.Minimum;
        public decimal TargetPercentage { get; set; }
    }

    private sealed class MatrixRowState
    {
        public string Key { get; init; }
        public string DisplayName { get; init; }
        public bool IsSelected { get; set; } = true;
        public AutoFillV2ConstraintDirection Direction { get; set; } = AutoFillV2ConstraintDirection.Minimum;
        public decimal TargetPercentage { get; set; }
    }

    /// <summary>
    /// Links a table number and column prefix to deficit amounts keyed by TKey. TKey must be
    /// non-null because it is used as a dictionary key.
    /// </summary>
    private sealed class MatrixTableDefinition<TKey> where TKey : notnull
    {
        public int TableNumber { get; init; }
        public string ColumnPrefix { get; init; }
        public Dictionary<TKey, decimal> Deficits { get; init; }
    }

    #region Fields

    private readonly CampaignEditor.SalesEditor SalesEditor;
    private readonly MainWindow MainWnd;
    private readonly ExcelData DataAdapter;
    private readonly DataManager DBManager;
    private readonly AutoFillV2Engine Engine;
    private AutoFillV2FixPlan _fixPlan;
    private AutoFillV2MatrixRow _rowBaselineOnContextMenu;
    private AutoFillV2MatrixCell _cellBaselineOnContextMenu;
    private string _columnBaselineOnContextMenu;

    private readonly List<DimensionRowState> _channelOptions = new();
    private readonly List<DimensionRowState> _dayPartOptions = new();
    private readonly List<MatrixRowState> _intervalRowState = new();
    private readonly List<MatrixRowState> _chanDayPartRowState = new();
    private readonly Dictionary<string, List<MatrixColumnOption>> _intervalColumnOptions = new();
    private readonly Dictionary<string, List<MatrixColumnOption>> _chanDayPartColumnOptions = new();
    private List<MatrixCellState> _intervalCellState = new();
    private List<MatrixCellState> _chanDayPartCellState = new();
    #endregion

    /// <summary>
    /// Ties a scoped term to the channel and day part it applies to. All three values are set only
    /// in the constructor.
    /// </summary>
    private sealed class DayPartScopedTerm
    {
        public DayPartScopedTerm(AutoFillV2ScopedTerm source, string channel, string dayPart)
        {
            Source = source;
            Channel = channel;
            DayPart = dayPart;
        }

        public AutoFillV2ScopedTerm Source { get; }
        public string Channel { get; }
        public string DayPart { get; }
    }

    private readonly List<DimensionRowState> _intervalOptions = new();
    private readonly List<DimensionRowState> _dateOptions = new();

    private readonly List<AutoFillV2ScopedTerm> _focusedExclusionScopedTerms = new();

    private bool _suspendProposalDirty;
    private bool _refreshQueued;
    /// <summary>
    /// Starts true, so the proposal counts as stale before any has been built.
    /// </summary>
    private bool _proposalDirty = true;
    private bool _isSyncingToggleFooter;
    private int _dispersionLevel = 1;

    private bool _isDataLoaded;
    private bool _isFixPlanCurrent;

    public AutoFillV2Window(
        CampaignEditor.SalesEditor salesEditor,
        MainWindow mainWnd,
        ExcelData dataAdapter,
        DataManager dbManager)
    {
        InitializeComponent();
        DataContext = this;

        SalesEditor = salesEditor;
        MainWnd = mainWnd;
        DataAdapter = dataAdapter;
        DBManager = dbManager;
        Engine = new AutoFillV2Engine(dataAdapter, dbManager);

        // Data loading waits for Loaded, so the awaited load begins only once the window is
        // loaded.
        Loaded += AutoFillV2Window_Loaded;
    }
    
    private async void AutoFillV2Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            Cursor = Cursors.Wait;
            SetProcessAutoFillState(true);

            // Each load gets a new cancellation source. Cancelling the stage task requests a close
            // that does not save.
            _executionCts = new CancellationTokenSource();
            _runningTask = new StageTask(_executionCts, _executionCts.Token, "AI Planner", useSingleStopButton: false,
                                        actionWhenCancelled: RequestNonSavingClose);
            StageTasks.Add(_runningTask);

            await LoadDataCoreAsync(_runningTask.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Expected when the window is closed during load.
        }
        finally
        {
            // The stage task ends and the sales editor's running state is cleared, even when
            // loading threw.
            EndActiveStageTask();
            SetProcessAutoFillState(false);
            Cursor = Cursors.Arrow;
        }
    }
    private async Task LoadDataCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            UpdateStatus("Loading AI Planner data...");

            await Engine.LoadDataAsync(
                SalesEditor.RefQueryDate,
                SalesEditor.Chnlsubgroup,
                SalesEditor.Sid,
                SalesEditor.Fetchedmediaweekday,
                confidenceFloor: _minAssignmentConfidence,
                cancellationToken: cancellationToken);

            // The loaded flag is set only after the engine load returns without throwing. The
            // proposal is then flagged dirty so it is rebuilt from the new data.
            _isDataLoaded = true;
            MarkProposalDirty();

            // The confidence floor passed to the engine also seeds the threshold control and the
            // custom density factor. The density is shown with one decimal place, so 2 appears as
            // "2.0".
            InitialRThresholdTf.Value = _minAssignmentConfidence;
            _customDensityFactor = _minAssignmentConfidence;
            CsDensityValueText.Text = $"{_customDensityFactor:0.0}";

            RefreshDiskCandidateCountText();

            UpdateStatus("Ready");
        }
        catch (Exception exc)
        {
            // Shows the full exception text. The loaded flag stays false and the status reads
            // Error.
            MessageBox.Show(exc.ToString());
            UpdateStatus("Error");
        }
        finally
        {
            // The cursor is restored only while the window is still loaded. Any application-wide
            // override cursor is cleared as well.
            if (IsLoaded)
            {
                Cursor = Cursors.Arrow;
                Mouse.OverrideCursor = null;
            }
        }
    }

    private void SetProcessAutoFillState(bool isRunning)
    {
        // Without a sales editor there is no toggle or running flag to update.
        if (SalesEditor == null) return;

        // The AutoFill button's checked state always matches the editor's running flag.
        if (isRunning)
        {
            SalesEditor.AutoFillButton.IsChecked = true;
            SalesEditor.IsAutoFillProcessRunning = true;
        }
        else
        {
            SalesEditor.AutoFillButton.IsChecked = false;
            SalesEditor.IsAutoFillProcessRunning = false;
        }
    }

    
}
