/*
 * WPF view model for a macro recorder that records, edits, replays and stores macros. The saved
 * macros live in SavedMacros, which is written to macros.xml in the user's roaming application
 * data folder. The macro being edited is mirrored in CurrentActions, and each edit copies that
 * list back into the macro's Actions and recalculates its execution time. Recording and playback
 * go through one Models.MacroRecorder, whose events are handed to the UI thread through the
 * dispatcher. Switching selection with _hasChanges set auto-saves CurrentMacro using the
 * _originalMacro snapshot. Ctrl+R and Ctrl+S are registered as global hotkeys on the main window
 * handle and handled in WndProc.
 */
using MacroRecorder.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace MacroRecorder.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The single recorder used for both recording and playback; the constructor subscribes its
    /// four events before anything else runs.
    /// </summary>
    private readonly Models.MacroRecorder _macroRecorder;
    /// <summary>
    /// Macro whose actions are mirrored in CurrentActions. It is usually the same object as
    /// _selectedMacro, but StopRecording replaces it with the recorder's result.
    /// </summary>
    private Macro? _currentMacro;
    /// <summary>
    /// Written only by SelectMacro, so every change of selection goes through the auto-save and
    /// reload logic there.
    /// </summary>
    private Macro? _selectedMacro;
    private bool _isRecording;
    private bool _isPlaying;
    private int _playbackProgress;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// A new source is created for each playback in PlaySelectedMacro, and the previous one is
    /// disposed. StopPlayback cancels it, and its token is passed to PlayMacro on a pool thread.
    /// </summary>
    private CancellationTokenSource? _playbackCancellation;
    private MacroAction? _selectedAction;
    /// <summary>
    /// Set by setting edits, action edits and the CurrentActions change handler. It is cleared on
    /// save, on selection change and at recording start. SelectMacro uses it to decide on
    /// auto-save, and EditMacro uses it to choose between creating a new version and updating in
    /// place.
    /// </summary>
    private bool _hasChanges;
    /// <summary>
    /// Built by CloneMacro when a macro is selected. SelectMacro copies its Name and CreationDate
    /// back into CurrentMacro before auto-saving, so code that renames the current macro must also
    /// rename this snapshot.
    /// </summary>
    private Macro? _originalMacro; // Оригинальная версия макроса для сравнения
    private DispatcherTimer? _countdownTimer;
    private MacroAction? _currentExecutingAction;
    /// <summary>
    /// -1 means no action has been reported yet. CurrentActionDisplay shows nothing while the index
    /// is negative.
    /// </summary>
    private int _currentActionIndex = -1;

    /// <summary>
    /// The list that SaveMacrosToFile serializes as a whole. Every add, remove or replace here is
    /// persisted only when that method is called.
    /// </summary>
    public ObservableCollection<Macro> SavedMacros { get; } = new();

    /// <summary>
    /// Set from RepeatCountChanged and reset to 0 when playback stops or the selection changes. The
    /// setter is private and raises nothing, so each writer raises the change notifications itself.
    /// </summary>
    public int CurrentRepeatCount { get; private set; }

    /// <summary>
    /// -1 stands for looped playback, a positive number for a fixed count, and 0 for idle.
    /// </summary>
    public int TotalRepeatCount { get; private set; }

    /// <summary>
    /// Computed with no backing field, so every place that changes the counters or IsPlaying also
    /// raises RepeatCountDisplay.
    /// </summary>
    public string RepeatCountDisplay
    {
        get
        {
            // Hidden when not playing, when idle (0) and for a single run, since the counter would
            // always read 1 of 1. Looped playback (-1) is shown.
            if (!IsPlaying || TotalRepeatCount == 0 || TotalRepeatCount == 1)
            {
                return string.Empty;
            }
            
            // For example, current 2 with total 3 gives "Повтор 2 из 3", and a total of -1 shows
            // the infinity sign instead of a number.
            return $"Повтор {CurrentRepeatCount} из {(TotalRepeatCount == -1 ? "∞" : TotalRepeatCount.ToString())}";
        }
    }

    // Регистрация горячих клавиш
    private const int HOTKEY_CTRL_R = 1;
    /// <summary>
    /// Identifiers passed to RegisterHotKey for this window. WndProc matches them against the
    /// wParam of WM_HOTKEY.
    /// </summary>
    private const int HOTKEY_CTRL_S = 2;
    /// <summary>
    /// MOD_CONTROL is the Win32 modifier flag for Ctrl, and VK_R and VK_S are the virtual-key codes
    /// of the R and S keys.
    /// </summary>
    private const uint MOD_CONTROL = 0x0002;
    private const uint VK_R = 0x52;
    private const uint VK_S = 0x53;

    /// <summary>
    /// Binds a system-wide key combination to a window. While the binding holds, pressing the
    /// combination posts WM_HOTKEY to that window.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    
    /// <summary>
    /// Read immediately after each RegisterHotKey call. The value is only logged and shown in the
    /// status text.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint GetLastError();
    
    /// <summary>
    /// Message source of the main window. WndProc is hooked into it and removed again in the exit
    /// handler set up by RegisterHotkeysWhenReady.
    /// </summary>
    private System.Windows.Interop.HwndSource? _hwndSource;

    /// <summary>
    /// Editable list bound to the actions view. The constructor's CollectionChanged handler copies
    /// it into SelectedMacro.Actions whenever editing is allowed.
    /// </summary>
    public ObservableCollection<MacroAction> CurrentActions { get; } = new();
    /// <summary>
    /// Setting this does not reload CurrentActions; callers fill or clear that list themselves.
    /// </summary>
    public Macro? CurrentMacro
    {
        get => _currentMacro;
        set
        {
            _currentMacro = value;
            OnPropertyChanged(nameof(CurrentMacro));
        }
    }

    public Macro? SelectedMacro
    {
        get => _selectedMacro;
        // Delegates to SelectMacro, so assigning a different macro can write the previous one to
        // disk before switching.
        set
        {
            SelectMacro(value);
        }
    }

    /// <summary>
    /// CurrentActionDisplay depends on this value, so its notification is raised here as well.
    /// </summary>
    public MacroAction? CurrentExecutingAction
    {
        get => _currentExecutingAction;
        set
        {
            _currentExecutingAction = value;
            OnPropertyChanged(nameof(CurrentExecutingAction));
            OnPropertyChanged(nameof(CurrentActionDisplay));
        }
    }

    /// <summary>
    /// Also raises CurrentActionDisplay, which reads both this index and CurrentExecutingAction.
    /// </summary>
    public int CurrentActionIndex
    {
        get => _currentActionIndex;
        set
        {
            _currentActionIndex = value;
            OnPropertyChanged(nameof(CurrentActionIndex));
            OnPropertyChanged(nameof(CurrentActionDisplay));
        }
    }

    // Добавляем свойство для отображения текущего действия в статусной строке
    public string CurrentActionDisplay
    {
        get
        {
            // After StopPlayback the last reported action and index remain, so this keeps showing
            // where playback stopped until PlaySelectedMacro clears them. For example, index 4 is
            // shown as action 5, because the display is one-based.
            if (CurrentExecutingAction != null && CurrentActionIndex >= 0)
            {
                return $"Остановлено на действии {CurrentActionIndex + 1}: {CurrentExecutingAction}";
            }
            return string.Empty;
        }
    }

    // Признак принудительной остановки на действии
    public bool HasStoppedAction => !string.IsNullOrEmpty(CurrentActionDisplay) && !IsPlaying;

    /// <summary>
    /// Публичный метод для обновления UI.
    /// </summary>
    public void RefreshUI()
    {
        // Dispatcher.Invoke lets this be called from any thread, and it runs synchronously when
        // already on the UI thread. Raising these names makes bindings reread values after the
        // Macro object was changed directly. Errors only go to the console.
        try
        {
            // Обновляем свойства, связанные с выбранным макросом
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Обновляем сохраненные макросы
                OnPropertyChanged(nameof(SavedMacros));
                
                // Если есть выбранный макрос, обновляем его свойства
                if (SelectedMacro != null)
                {
                    // Принудительно обновляем интерфейс
                    OnPropertyChanged(nameof(SelectedMacro));
                    
                    // Явно обновляем свойства времени выполнения
                    OnPropertyChanged(nameof(SelectedMacroSpeed));
                    OnPropertyChanged(nameof(SelectedMacroRepeatCount));
                    OnPropertyChanged(nameof(SelectedMacroIsLooped));
                    OnPropertyChanged(nameof(SelectedMacroPauseBetweenRepeats));
                }
            });
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Ошибка при обновлении UI: " + ex.Message);
        }
    }

    /// <summary>
    /// Выбор макроса и загрузка его действий
    /// </summary>
    /// <param name="macro">Макрос для выбора</param>
    private void SelectMacro(Macro? macro)
    {
        // Если переключаем на другой макрос и есть несохраненные изменения - сохраняем автоматически
        if (_selectedMacro != macro && _hasChanges && CurrentMacro != null)
        {
            // Auto-save happens only when a snapshot exists and CurrentMacro is still in
            // SavedMacros. Otherwise the pending changes are just dropped when the flag is reset
            // below. Restoring Name and CreationDate from the snapshot is why the rename paths
            // update _originalMacro.
            if (_originalMacro != null && SavedMacros.IndexOf(CurrentMacro) >= 0)
            {
                try
                {
                    // Обновляем текущую версию макроса
                    CurrentMacro.Name = _originalMacro.Name;
                    CurrentMacro.CreationDate = _originalMacro.CreationDate;
                    // A fresh list is assigned so that later edits to CurrentActions do not change
                    // the saved macro's list through a shared reference.
                    CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
                    CurrentMacro.CalculateExecutionTime();
                    
                    // Сохраняем все макросы в файл
                    SaveMacrosToFile();
                    
                    // Принудительно обновляем UI
                    RefreshUI();
                    StatusMessage = $"Макрос '{CurrentMacro.Name}' сохранен";
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Ошибка при автоматическом сохранении: " + ex.Message);
                }
            }
            
            // Cleared even when nothing was saved, for example after a recording, where
            // _originalMacro is null.
            _hasChanges = false;
        }
        
        _selectedMacro = macro;
        OnPropertyChanged(nameof(SelectedMacro));
        OnPropertyChanged(nameof(IsSelectionActive));
        OnPropertyChanged(nameof(SelectedMacroSpeed));
        
        // Сбрасываем ход выполнения при изменении макроса
        CurrentRepeatCount = 0;
        // The counters have private setters with no notification, so all three names are raised
        // explicitly.
        TotalRepeatCount = 0;
        OnPropertyChanged(nameof(CurrentRepeatCount));
        OnPropertyChanged(nameof(TotalRepeatCount));
        OnPropertyChanged(nameof(RepeatCountDisplay));

        // Загружаем действия из выбранного макроса только в состояние покоя
        if (_selectedMacro != null && !IsRecording && !IsPlaying)
        {
            // Loading is skipped while recording or playing, so a running session keeps its list.
            // Selecting null leaves CurrentActions and CurrentMacro unchanged.
            try
            {
                // Загружаем действия выбранного макроса в текущий список
                var actions = new List<MacroAction>(_selectedMacro.Actions);
                // The copy is taken before clearing for a reason. Clear and each Add fire the
                // CollectionChanged handler, which writes CurrentActions into the new
                // SelectedMacro.Actions. Without the copy, the first Clear would wipe the macro's
                // own list before it was read.
                CurrentActions.Clear();
                foreach (var action in actions)
                {
                    // Each Add makes the handler rebuild SelectedMacro.Actions again, so after the
                    // last Add it holds the full list.
                    CurrentActions.Add(action);
                }
                
                // Устанавливаем выбранный макрос как текущий для редактирования
                CurrentMacro = _selectedMacro;
                
                // Сохраняем оригинальную копию для возможного сравнения изменений
                _originalMacro = CloneMacro(_selectedMacro);
                // The CollectionChanged handler set the flag during the reload above, so loading
                // alone does not count as an unsaved change.
                _hasChanges = false;
                
                // Проверяем, что параметры воспроизведения имеют правильные значения
                if (_selectedMacro.RepeatCount <= 0)
                {
                    // Repairs a stored repeat count of zero or below to 1, and a speed of zero or
                    // below to 100. These writes change the stored macro without setting
                    // _hasChanges.
                    _selectedMacro.RepeatCount = 1;
                }
                
                if (_selectedMacro.PlaybackSpeed <= 0)
                {
                    _selectedMacro.PlaybackSpeed = 100;
                }
                
                // Принудительно обновляем свойства редактирования
                OnPropertyChanged(nameof(SelectedMacroRepeatCount));
                OnPropertyChanged(nameof(SelectedMacroIsLooped));
                OnPropertyChanged(nameof(SelectedMacroPauseBetweenRepeats));
            }
            catch (Exception ex)
            {
                // A load failure is reported in a message box, and the selection stays on the new
                // macro.
                MessageBox.Show($"Ошибка при загрузке сценария: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// IsActionSelected is raised too, because DeleteActionCommand's can-execute reads it.
    /// </summary>
    public MacroAction? SelectedAction
    {
        get => _selectedAction;
        set
        {
            _selectedAction = value;
            OnPropertyChanged(nameof(SelectedAction));
            OnPropertyChanged(nameof(IsActionSelected));
        }
    }

    public bool IsActionSelected => SelectedAction != null;

    /// <summary>
    /// The setter overwrites StatusMessage. Code that wants its own message must set it after
    /// changing IsRecording, as StopRecording does.
    /// </summary>
    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            _isRecording = value;
            OnPropertyChanged(nameof(IsRecording));
            StatusMessage = value ? "Запись..." : "Готово к работе";
        }
    }

    /// <summary>
    /// Setting this to false resets the repeat counters and restores a minimized main window. It
    /// touches MainWindow, so it must run on the UI thread; the pool-thread error path therefore
    /// sets it inside Dispatcher.Invoke.
    /// </summary>
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            _isPlaying = value;
            OnPropertyChanged(nameof(IsPlaying));
            StatusMessage = value ? "Воспроизведение..." : "Готово к работе";
            
            // Сбрасываем счетчик повторений при остановке воспроизведения
            if (!value)
            {
                // Clearing the counters to 0 makes RepeatCountDisplay empty.
                CurrentRepeatCount = 0;
                TotalRepeatCount = 0;
                OnPropertyChanged(nameof(CurrentRepeatCount));
                OnPropertyChanged(nameof(TotalRepeatCount));
                OnPropertyChanged(nameof(RepeatCountDisplay));
                // HasStoppedAction depends on IsPlaying, and its own getter raises nothing.
                OnPropertyChanged(nameof(HasStoppedAction)); // Обновляем для сообщения о принудительной остановке
                
                // Восстанавливаем окно при остановке воспроизведения
                if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                {
                    // Show, then Normal, then Activate brings a minimized window back to the
                    // front. The same three steps appear wherever playback or recording ends.
                    Application.Current.MainWindow.Show();
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                    Application.Current.MainWindow.Activate();
                }
            }
        }
    }

    /// <summary>
    /// Not raised by the IsRecording or IsPlaying setters, so the code that changes those flags
    /// raises CanEditActions afterwards.
    /// </summary>
    public bool CanEditActions => !IsRecording && !IsPlaying;

    /// <summary>
    /// Fed from the recorder's PlaybackProgress event and reset to 0 at start and on completion.
    /// </summary>
    public int PlaybackProgress
    {
        get => _playbackProgress;
        set
        {
            _playbackProgress = value;
            OnPropertyChanged(nameof(PlaybackProgress));
        }
    }

    // Проверка, выбран ли сценарий
    public bool IsSelectionActive => SelectedMacro != null;
    
    // Свойство для скорости воспроизведения выбранного макроса
    public double SelectedMacroSpeed
    {
        // Falls back to 100 when nothing is selected.
        get => SelectedMacro?.PlaybackSpeed ?? 100;
        set
        {
            // Writes straight into the stored Macro object. The new value reaches disk only
            // through a later save, or through the auto-save when the selection changes.
            if (SelectedMacro != null)
            {
                try
                {
                    SelectedMacro.PlaybackSpeed = value;
                    
                    // Пересчитываем примерное время выполнения макроса с новой скоростью
                    SelectedMacro.CalculateExecutionTime();
                    
                    // Явное уведомление об изменении свойства
                    OnPropertyChanged(nameof(SelectedMacroSpeed));
                    
                    // Обновляем интерфейс для отображения нового значения
                    RefreshUI();
                    // Marking the change is what later lets SelectMacro auto-save it or makes
                    // EditMacro create a new version.
                    _hasChanges = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Ошибка при изменении скорости: {ex.Message}");
                }
            }
        }
    }
    
    // Свойство для количества повторений выбранного макроса
    public int SelectedMacroRepeatCount
    {
        // Falls back to 1 when nothing is selected.
        get => SelectedMacro?.RepeatCount ?? 1;
        set
        {
            // Values of 0 or below are ignored and the stored count stays as it was.
            if (SelectedMacro != null && value > 0)
            {
                try
                {
                    SelectedMacro.RepeatCount = value;
                    
                    // Явное уведомление об изменении свойства
                    OnPropertyChanged(nameof(SelectedMacroRepeatCount));
                    
                    // Обновляем интерфейс
                    RefreshUI();
                    _hasChanges = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Ошибка при изменении количества повторений: {ex.Message}");
                }
            }
        }
    }
    
    // Свойство для режима зацикливания выбранного макроса
    public bool SelectedMacroIsLooped
    {
        // Falls back to false when nothing is selected.
        get => SelectedMacro?.IsLooped ?? false;
        set
        {
            if (SelectedMacro != null)
            {
                try
                {
                    SelectedMacro.IsLooped = value;
                    
                    // Явное уведомление об изменении свойства
                    OnPropertyChanged(nameof(SelectedMacroIsLooped));
                    
                    // Обновляем интерфейс
                    RefreshUI();
                    _hasChanges = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Ошибка при изменении режима зацикливания: {ex.Message}");
                }
            }
        }
    }
    
    // Свойство для паузы между повторениями для выбранного макроса
    public int SelectedMacroPauseBetweenRepeats
    {
        get => SelectedMacro?.PauseBetweenRepeats ?? 0;
        set
        {
            // Negative pauses are ignored; 0 is accepted.
            if (SelectedMacro != null && value >= 0)
            {
                try
                {
                    SelectedMacro.PauseBetweenRepeats = value;
                    
                    // Явное уведомление об изменении свойства
                    OnPropertyChanged(nameof(SelectedMacroPauseBetweenRepeats));
                    
                    // Обновляем интерфейс
                    RefreshUI();
                    _hasChanges = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Ошибка при изменении паузы между повторениями: {ex.Message}");
                }
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            OnPropertyChanged(nameof(StatusMessage));
        }
    }

    public ICommand StartRecordingCommand { get; }
    public ICommand StopRecordingCommand { get; }
    public ICommand PlaySelectedMacroCommand { get; }
    public ICommand StopPlaybackCommand { get; }
    public ICommand SaveMacroCommand { get; }
    public ICommand SaveCurrentMacroCommand { get; }
    public ICommand LoadMacrosCommand { get; }
    public ICommand DeleteMacroCommand { get; }
    public ICommand EditMacroCommand { get; }
    public ICommand ShowHelpCommand { get; }
    public ICommand ExportMacroCommand { get; }
    public ICommand ImportMacroCommand { get; }
    public ICommand DeleteActionCommand { get; }
    public ICommand EditActionCommand { get; }
    public ICommand AddWaitActionCommand { get; }
    public ICommand CreateMacroCopyCommand { get; }
    public ICommand RenameMacroCommand { get; }

    public MainViewModel()
    {
        _macroRecorder = new Models.MacroRecorder();
        _macroRecorder.ActionRecorded += MacroRecorder_ActionRecorded;
        _macroRecorder.PlaybackProgress += MacroRecorder_PlaybackProgress;
        _macroRecorder.RepeatCountChanged += MacroRecorder_RepeatCountChanged;
        _macroRecorder.PlaybackComplete += MacroRecorder_PlaybackComplete;

        // Each command pairs an action with a can-execute predicate. For example, play needs a
        // selection and neither recording nor playback running.
        StartRecordingCommand = new RelayCommand(_ => StartRecording(), _ => !IsRecording && !IsPlaying);
        StopRecordingCommand = new RelayCommand(_ => StopRecording(), _ => IsRecording);
        PlaySelectedMacroCommand = new RelayCommand(_ => PlaySelectedMacro(), _ => SelectedMacro != null && !IsPlaying && !IsRecording);
        StopPlaybackCommand = new RelayCommand(_ => StopPlayback(), _ => IsPlaying);
        SaveMacroCommand = new RelayCommand(_ => SaveMacro(), _ => CurrentMacro != null && CurrentActions.Count > 0);
        SaveCurrentMacroCommand = new RelayCommand(_ => SaveCurrentMacro(), _ => CurrentMacro != null && CurrentActions.Count > 0);
        LoadMacrosCommand = new RelayCommand(_ => LoadMacros());
        // The predicate reads the list box selection through FindName each time it is evaluated. A
        // null result makes the comparison false, so the command is disabled.
        DeleteMacroCommand = new RelayCommand(_ => DeleteSelectedMacros(), _ => GetSelectedMacros()?.Count > 0);
        EditMacroCommand = new RelayCommand(_ => EditMacro(), _ => SelectedMacro != null);
        ShowHelpCommand = new RelayCommand(_ => ShowHelp());
        ExportMacroCommand = new RelayCommand(_ => ExportMacro(), _ => SelectedMacro != null);
        ImportMacroCommand = new RelayCommand(_ => ImportMacro());
        CreateMacroCopyCommand = new RelayCommand(_ => CreateMacroCopy(), _ => SelectedMacro != null);
        RenameMacroCommand = new RelayCommand(_ => RenameMacro(), _ => SelectedMacro != null);

        // Enabled by either a multi-selection in the actions list or a single SelectedAction, and
        // only while editing is allowed.
        DeleteActionCommand = new RelayCommand(_ => DeleteAction(), _ => CanEditActions && (GetSelectedItems()?.Count > 0 || IsActionSelected));
        // The command parameter lets a row pass its own action. Otherwise EditAction falls back to
        // SelectedAction.
        EditActionCommand = new RelayCommand(action => EditAction(action), _ => CanEditActions);
        AddWaitActionCommand = new RelayCommand(_ => AddWaitAction(), _ => CanEditActions);

        // Set before LoadMacros, which replaces it with the loaded count when the file exists.
        StatusMessage = "Готово к работе";

        // Загружаем макросы при запуске
        LoadMacros();
        
        // Регистрируем глобальные горячие клавиши
        RegisterGlobalHotKeys();
        
        // Подписка на изменения в коллекции действий
        CurrentActions.CollectionChanged += (s, e) => 
        {
            // Отмечаем, что были изменения, и только если CurrentMacro не null
            if (CurrentMacro != null && CanEditActions)
            {
                // Runs for every Add, Remove, Replace and Clear. The guard ignores changes while
                // recording or playing, so the recorder's additions are handled by
                // MacroRecorder_ActionRecorded instead. The copy goes into SelectedMacro, which is
                // the same object as CurrentMacro in the usual case.
                try
                {
                    // Any edit to the list counts as a change, including the reload that
                    // SelectMacro performs. That is why SelectMacro resets the flag afterwards.
                    _hasChanges = true;
                    
                    // Если текущий макрос - выбранный, обновляем ему действия
                    if (SelectedMacro != null)
                    {
                        // Обновляем действия
                        SelectedMacro.Actions = new List<MacroAction>(CurrentActions);
                        SelectedMacro.CalculateExecutionTime();
                        RefreshUI();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Ошибка при обновлении действий: {ex.Message}");
                }
            }
        };

        // Регистрируем обработчик закрытия приложения
        Application.Current.Exit += (s, e) =>
        {
        };

        // Инициализация таймера для задержки воспроизведения
        _countdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
    }
    
    // Регистрация глобальных горячих клавиш Ctrl+R и Ctrl+S
    private void RegisterGlobalHotKeys()
    {
        // With no main window yet, setup waits for the application's Startup event. Otherwise it
        // is queued at Loaded priority, so it runs after dispatcher work of higher priority, such
        // as layout.
        try
        {
            // Если окно приложения еще не создано, отложим регистрацию
            if (Application.Current.MainWindow == null)
            {
                Application.Current.Startup += (s, e) =>
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        SetupHotKeysForWindow();
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                };
                return;
            }
            
            Application.Current.Dispatcher.BeginInvoke(new Action(() => 
            {
                SetupHotKeysForWindow();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при регистрации горячих клавиш: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Registration needs a real window handle. If the handle is still zero, setup waits for
    /// SourceInitialized and then a further second; otherwise it waits only the second. Both paths
    /// end in RegisterHotkeysWhenReady on the UI thread.
    /// </summary>
    private void SetupHotKeysForWindow()
    {
        try
        {
            // Проверяем, что главное окно существует
            if (Application.Current.MainWindow == null)
            {
                System.Console.WriteLine("Главное окно еще не создано");
                return;
            }

            // WindowInteropHelper.Handle stays IntPtr.Zero until the window's Win32 source has
            // been created.
            var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow);
            
            // Проверяем, что хэндл окна валидный
            if (windowInteropHelper.Handle == IntPtr.Zero)
            {
                // Окно еще не создано или не видимо, отложим регистрацию
                Application.Current.MainWindow.SourceInitialized += (s, e) => 
                {
                    // Небольшая задержка после инициализации окна
                    var delayTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(1000)
                    };
                    // The timer stops itself on its first tick, so registration runs once per
                    // timer.
                    delayTimer.Tick += (sender, args) => 
                    {
                        delayTimer.Stop();
                        RegisterHotkeysWhenReady();
                    };
                    delayTimer.Start();
                };
                return;
            }
            
            // Дополнительная задержка для полной инициализации окна
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            // A DispatcherTimer ticks on the dispatcher thread, so RegisterHotkeysWhenReady runs
            // on the UI thread.
            timer.Tick += (sender, args) => 
            {
                timer.Stop();
                RegisterHotkeysWhenReady();
            };
            timer.Start();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при настройке горячих клавиш: {ex.Message}");
        }
    }
    
    private void RegisterHotkeysWhenReady()
    {
        try
        {
            // Reads the handle again, because this method runs later than the check in
            // SetupHotKeysForWindow.
            var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow);
            IntPtr windowHandle = windowInteropHelper.Handle;
            
            if (windowHandle == IntPtr.Zero)
            {
                System.Console.WriteLine("Не удалось получить хендл окна");
                return;
            }
            
            System.Console.WriteLine($"Регистрируем горячие клавиши для хендла: {windowHandle}");
            
            // Получаем источник окна для обработки сообщений
            _hwndSource = System.Windows.Interop.HwndSource.FromHwnd(windowHandle);
            // The hook must be in place for WM_HOTKEY messages to reach WndProc. Without a source,
            // keys may register but nothing handles them.
            if (_hwndSource != null)
            {
                _hwndSource.AddHook(WndProc);
                System.Console.WriteLine("WndProc хук установлен");
            }
            
            // Сначала отменяем регистрацию, если уже была
            UnregisterHotKey(windowHandle, HOTKEY_CTRL_R);
            // Clears any earlier registration of these ids on this window. Return values are
            // ignored, so this also works when nothing was registered.
            UnregisterHotKey(windowHandle, HOTKEY_CTRL_S);
            
            // Регистрация горячей клавиши Ctrl+R
            bool ctrlRResult = RegisterHotKey(
                windowHandle,
                HOTKEY_CTRL_R,
                MOD_CONTROL,
                VK_R);
                
            // Captured straight after the call, before any other native call can change the
            // thread's last error.
            uint ctrlRError = GetLastError();
            
            // Регистрация горячей клавиши Ctrl+S
            bool ctrlSResult = RegisterHotKey(
                windowHandle,
                HOTKEY_CTRL_S,
                MOD_CONTROL,
                VK_S);
                
            uint ctrlSError = GetLastError();
            
            System.Console.WriteLine($"Регистрация Ctrl+R: {ctrlRResult} (ошибка: {ctrlRError})");
            System.Console.WriteLine($"Регистрация Ctrl+S: {ctrlSResult} (ошибка: {ctrlSError})");
            
            // With both keys registered, the status line lists the shortcuts. Otherwise it names
            // each failed key with its error code.
            if (ctrlRResult && ctrlSResult)
            {
                System.Console.WriteLine("Все горячие клавиши успешно зарегистрированы");
                StatusMessage = "Горячие клавиши: Ctrl+R - запись, Ctrl+S - остановка";
            }
            else
            {
                string statusMsg = "Проблемы с горячими клавишами: ";
                // Each failed key appends its own fragment, so when both fail the message contains
                // two parts.
                if (!ctrlRResult) statusMsg += $"Ctrl+R недоступна (ошибка {ctrlRError}) ";
                if (!ctrlSResult) statusMsg += $"Ctrl+S недоступна (ошибка {ctrlSError}) ";
                
                System.Console.WriteLine(statusMsg);
                StatusMessage = statusMsg + "Используйте кнопки в интерфейсе.";
            }
            
            // Регистрируем отписку при закрытии приложения
            Application.Current.Exit += (s, e) =>
            {
                try
                {
                    // The handle and both results are captured by this closure, so only keys that
                    // registered successfully are unregistered at exit.
                    if (ctrlRResult) UnregisterHotKey(windowHandle, HOTKEY_CTRL_R);
                    if (ctrlSResult) UnregisterHotKey(windowHandle, HOTKEY_CTRL_S);
                    
                    if (_hwndSource != null)
                    {
                        _hwndSource.RemoveHook(WndProc);
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Ошибка при отключении горячих клавиш: {ex.Message}");
                }
            };
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при регистрации горячих клавиш: {ex.Message}");
        }
    }
    
    // Обработчик сообщений от Win32 API
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The standard Win32 message code posted for a registered hotkey.
        const int WM_HOTKEY = 0x0312;
        
        // For WM_HOTKEY, wParam carries the id that was given to RegisterHotKey.
        if (msg == WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            
            System.Console.WriteLine($"=== Получена горячая клавиша с ID: {id} ===");
            
            if (id == HOTKEY_CTRL_R)
            {
                System.Console.WriteLine("=== Обработка горячей клавиши Ctrl+R ===");
                // The hook runs on the window's thread, where Dispatcher.Invoke runs the delegate
                // immediately.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Console.WriteLine($"Состояние: IsRecording={IsRecording}, IsPlaying={IsPlaying}");
                    System.Console.WriteLine($"CanExecute: {StartRecordingCommand.CanExecute(null)}");
                    
                    // Going through CanExecute applies the same rules as the button: no start
                    // while recording or playing.
                    if (StartRecordingCommand.CanExecute(null))
                    {
                        System.Console.WriteLine("Выполняем команду запуска записи");
                        StartRecordingCommand.Execute(null);
                    }
                    else
                    {
                        System.Console.WriteLine("Команда запуска записи недоступна");
                        StatusMessage = "Запись недоступна (уже идет запись или воспроизведение)";
                    }
                });
                // Marking the message handled stops WPF from processing this WM_HOTKEY any
                // further.
                handled = true;
                return IntPtr.Zero;
            }
            else if (id == HOTKEY_CTRL_S)
            {
                System.Console.WriteLine("=== Обработка горячей клавиши Ctrl+S ===");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Ctrl+S stops whichever session is active, and recording is checked first. If
                    // neither is running, the key does nothing.
                    if (IsRecording && StopRecordingCommand.CanExecute(null))
                    {
                        StopRecordingCommand.Execute(null);
                        
                        // После остановки записи, восстанавливаем окно если оно было свернуто
                        if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                        {
                            Application.Current.MainWindow.Show();
                            Application.Current.MainWindow.WindowState = WindowState.Normal;
                            Application.Current.MainWindow.Activate();
                        }
                    }
                    else if (IsPlaying && StopPlaybackCommand.CanExecute(null))
                    {
                        StopPlaybackCommand.Execute(null);
                        
                        // После остановки воспроизведения, восстанавливаем окно если оно было свернуто
                        if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                        {
                            Application.Current.MainWindow.Show();
                            Application.Current.MainWindow.WindowState = WindowState.Normal;
                            Application.Current.MainWindow.Activate();
                        }
                    }
                });
                handled = true;
                return IntPtr.Zero;
            }
        }
        
        // Other messages return with handled left false, so WPF handles them as usual.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Touches bound properties and the window, so all work is marshalled onto the UI thread.
    /// </summary>
    private void MacroRecorder_PlaybackComplete(object? sender, EventArgs e)
    {
        // Сначала обновляем состояние в UI потоке
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Setting IsPlaying to false already resets the repeat counters and restores the
            // window. The status is set at the end because this setter overwrites it.
            IsPlaying = false;
            PlaybackProgress = 0;
            
            // Только вызываем события, но не меняем флаги
            OnPropertyChanged(nameof(CanEditActions));
            OnPropertyChanged(nameof(HasStoppedAction));
            
            // Восстанавливаем окно приложения по окончании воспроизведения
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.WindowState = WindowState.Normal;
                Application.Current.MainWindow.Activate();
            }
            
            // Явно указываем пользователю, что выполнение завершено
            StatusMessage = "Выполнение макроса завершено";
        });
    }

    // Сортировка действий
    public void SortActions(string propertyName, ListSortDirection direction)
    {
        // With zero or one action there is nothing to order, and the status line is left alone.
        if (CurrentActions == null || CurrentActions.Count <= 1)
            return;
        
        try
        {
            // Создаем представление для сортировки
            ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(CurrentActions);
            // Sorting applies to the default view only. CurrentActions keeps its order, and so do
            // the Actions lists copied from it. Clearing first leaves a single sort key in effect.
            view.SortDescriptions.Clear();
            
            // Применяем сортировку
            switch (propertyName)
            {
                case "Type":
                    view.SortDescriptions.Add(new SortDescription("Type", direction));
                    break;
                case "Timestamp":
                    view.SortDescriptions.Add(new SortDescription("Timestamp", direction));
                    break;
                // Choosing the number column clears the sort and shows the list in its stored
                // order.
                case "№":
                    // Номер действия не имеет свойства для сортировки, поэтому для него нет
                    break;
                default:
                    view.SortDescriptions.Add(new SortDescription("", direction));
                    break;
            }
            
            // Обновляем статус
            StatusMessage = $"Сортировка: {propertyName} ({(direction == ListSortDirection.Ascending ? "возр." : "убыв.")})";
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при сортировке действий: {ex.Message}");
        }
    }
    
    // Команда для сохранения текущего макроса
    private void SaveCurrentMacro()
    {
        // Mirrors the can-execute check: a current macro with at least one action.
        if (CurrentMacro == null || CurrentActions.Count == 0)
            return;
        
        try
        {
            // Обновляем действия макроса
            CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
            // Execution time is recomputed from the newly assigned actions before writing.
            CurrentMacro.CalculateExecutionTime();
            
            // Сохраняем новую версию макроса
            SaveMacrosToFile();
            
            // Обновляем статус
            StatusMessage = $"Макрос '{CurrentMacro.Name}' сохранен";
            // Clearing the flag means a later selection change will not auto-save this macro
            // again.
            _hasChanges = false;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при сохранении макроса: {ex.Message}");
            StatusMessage = $"Ошибка при сохранении: {ex.Message}";
        }
    }

    // Переименование макроса
    private void RenameMacro()
    {
        if (SelectedMacro == null)
            return;

        // The dialog opens with the current name filled in.
        var inputDialog = new InputDialog("Переименование макроса", "Введите новое имя макроса:");
        inputDialog.Answer = SelectedMacro.Name;
        inputDialog.Owner = Application.Current.MainWindow;

        if (inputDialog.ShowDialog() == true)
        {
            string newName = inputDialog.Answer;
            // Blank or whitespace-only input leaves the name unchanged.
            if (!string.IsNullOrWhiteSpace(newName))
            {
                try
                {
                    // Устанавливаем новое имя
                    SelectedMacro.Name = newName;
                    // Снимок текущего макроса получает то же имя, иначе автосохранение вернет старое
                    if (_originalMacro != null && SelectedMacro == CurrentMacro)
                        _originalMacro.Name = newName;
                    
                    // Сохраняем все макросы
                    SaveMacrosToFile();
                    
                    // Принудительно обновляем UI
                    RefreshUI();
                    
                    // Показываем сообщение
                    StatusMessage = $"Макрос переименован: {newName}";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при переименовании макроса: {ex.Message}", 
                        "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    /// <summary>
    /// The tuple carries the current pass and the total. A total of -1 means looped, as set by
    /// PlaySelectedMacro.
    /// </summary>
    private void MacroRecorder_RepeatCountChanged(object? sender, (int currentRepeat, int totalRepeats) e)
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentRepeatCount = e.currentRepeat;
                TotalRepeatCount = e.totalRepeats;
                OnPropertyChanged(nameof(CurrentRepeatCount));
                OnPropertyChanged(nameof(TotalRepeatCount));
                OnPropertyChanged(nameof(RepeatCountDisplay));
            });
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при обновлении счетчика повторений: {ex.Message}");
        }
    }

    /// <summary>
    /// Получает выбранные макросы из ListBox
    /// </summary>
    private List<Macro>? GetSelectedMacros()
    {
        try
        {
            // Reads the selection from the main window's list box by element name. Null is
            // returned when nothing is selected, the control is missing, or the cast fails;
            // callers use ?.Count to handle this.
            var listBox = Application.Current.MainWindow.FindName("SavedMacrosListBox") as System.Windows.Controls.ListBox;
            if (listBox != null && listBox.SelectedItems.Count > 0)
            {
                return listBox.SelectedItems.Cast<Macro>().ToList();
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при получении выбранных макросов: {ex.Message}");
        }
        
        return null;
    }

    private List<MacroAction>? GetSelectedItems()
    {
        try
        {
            // Same approach for the actions list. A multi-selection here takes priority over
            // SelectedAction in DeleteAction and AddWaitAction.
            var listView = Application.Current.MainWindow.FindName("ActionsListView") as System.Windows.Controls.ListView;
            if (listView != null && listView.SelectedItems.Count > 0)
            {
                return listView.SelectedItems.Cast<MacroAction>().ToList();
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при получении выбранных действий: {ex.Message}");
        }
        
        return null;
    }

    private void CreateMacroCopy()
    {
        if (SelectedMacro == null)
            return;

        try
        {
            // Создаем копию макроса
            var copy = CloneMacro(SelectedMacro);
            
            // Изменяем имя и дату создания
            copy.Name = $"{SelectedMacro.Name}_копия_{DateTime.Now:yyyyMMdd_HHmmss}";
            // The name gets a suffix of _копия_ followed by the time in yyyyMMdd_HHmmss form. Two
            // copies made within the same second therefore get the same name.
            copy.CreationDate = DateTime.Now;
            
            // Добавляем в список
            SavedMacros.Add(copy);
            // Selecting the copy goes through SelectMacro, which may auto-save the previous macro
            // and then loads the copy into CurrentActions.
            SelectedMacro = copy;
            
            // Сохраняем
            SaveMacrosToFile();
            
            // Обновляем UI
            RefreshUI();
            
            StatusMessage = $"Создана копия макроса: {copy.Name}";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при создании копии макроса: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    private void DeleteSelectedMacros()
    {
        // The list is a new list built from the selection, so removing items from SavedMacros
        // while looping over it is not disturbed.
        var selectedMacros = GetSelectedMacros();
        if (selectedMacros == null || selectedMacros.Count == 0)
            return;

        // The prompt names the macro when one is selected and gives the count otherwise.
        if (MessageBox.Show(
                selectedMacros.Count == 1 
                    ? $"Вы уверены, что хотите удалить макрос '{selectedMacros[0].Name}'?" 
                    : $"Вы уверены, что хотите удалить {selectedMacros.Count} выбранных макросов?", 
                "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            try
            {
                // Если удаляем выбранный макрос, отменяем выбор
                bool isCurrentMacroDeleted = false;
                
                foreach (var macro in selectedMacros.ToList())
                {
                    // Compared with ==, so it matches the instance held in CurrentMacro.
                    if (macro == CurrentMacro)
                        isCurrentMacroDeleted = true;
                        
                    SavedMacros.Remove(macro);
                }
                
                // Сохраняем обновленный список макросов
                SaveMacrosToFile();
                
                // Если текущий макрос был удален, сбрасываем выбор
                if (isCurrentMacroDeleted)
                {
                    // CurrentMacro is nulled before Clear, so the CollectionChanged handler's
                    // guard skips marking changes or copying the empty list.
                    CurrentMacro = null;
                    CurrentActions.Clear();
                }
                
                // Если был удален единственный выбранный макрос, сбрасываем выбор
                if (selectedMacros.Contains(SelectedMacro))
                    SelectedMacro = null;

                // Принудительно обновляем UI
                RefreshUI();
                
                // For a single deletion the message is generic; for several it shows the number
                // removed.
                StatusMessage = selectedMacros.Count == 1
                    ? "Макрос удален"
                    : $"Удалено {selectedMacros.Count} макросов";
                
                // The deleted macros have already been written out, so no auto-save should follow.
                _hasChanges = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при удалении макросов: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void DeleteAction()
    {
        // Repeats the can-execute rule, because the method can be reached without the command
        // check.
        if (IsRecording || IsPlaying)
            return;
        
        try
        {
            // A multi-selection from the list view takes priority. SelectedAction is used only
            // when the view reports no selected items.
            var selectedItems = GetSelectedItems();
            
            // Если есть выбранные элементы через Ctrl или Shift
            if (selectedItems != null && selectedItems.Count > 0)
            {
                // Создаем копию списка, чтобы избежать проблем при удалении
                var itemsToDelete = selectedItems.ToList();
                
                // Удаляем все выбранные элементы
                foreach (var item in itemsToDelete)
                {
                    // Each Remove fires the CollectionChanged handler, which already refreshes
                    // SelectedMacro.Actions. The explicit copy below also covers the case where
                    // CurrentMacro is a different object.
                    CurrentActions.Remove(item);
                }
                
                // Обновляем макрос
                if (CurrentMacro != null)
                {
                    CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
                    CurrentMacro.CalculateExecutionTime();
                    
                    // Если это SelectedMacro, обновляем UI
                    if (SelectedMacro == CurrentMacro)
                    {
                        RefreshUI();
                    }
                    
                    _hasChanges = true;
                }
                
                // For example, removing 3 actions reports "Удалено 3 действий".
                StatusMessage = itemsToDelete.Count == 1 
                    ? "Действие удалено" 
                    : $"Удалено {itemsToDelete.Count} действий";
            }
            // Если выбран только один элемент
            else if (SelectedAction != null)
            {
                // Запоминаем индекс для выделения следующего элемента
                int index = CurrentActions.IndexOf(SelectedAction);
                
                // Удаляем элемент
                CurrentActions.Remove(SelectedAction);
                
                // Выбираем следующий или предыдущий элемент, если они есть
                if (CurrentActions.Count > 0)
                {
                    // Keeps the selection at the same position. For example, deleting index 4 of 5
                    // leaves 4 items, so the index is clamped to 3 and the new last item is
                    // selected. Deleting index 2 selects the item that moved into slot 2.
                    if (index >= CurrentActions.Count)
                        index = CurrentActions.Count - 1;
                    
                    SelectedAction = CurrentActions[index];
                }
                else
                {
                    // Removing the last remaining action leaves nothing to select.
                    SelectedAction = null;
                }
                
                // Обновляем макрос
                if (CurrentMacro != null)
                {
                    CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
                    CurrentMacro.CalculateExecutionTime();
                    
                    // Если это SelectedMacro, обновляем UI
                    if (SelectedMacro == CurrentMacro)
                    {
                        RefreshUI();
                    }
                    
                    _hasChanges = true;
                }
                
                StatusMessage = "Действие удалено";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при удалении действий: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void EditAction(object? parameter)
    {
        // Определяем выбранное действие из параметра или выбранного элемента
        var actionToEdit = parameter as MacroAction ?? SelectedAction;
        
        // The command parameter wins over SelectedAction, and nothing is edited while recording or
        // playing.
        if (actionToEdit == null || IsRecording || IsPlaying)
            return;
        
        try
        {
            // The dialog receives the action, and the result is read from its EditedAction
            // property.
            var dialog = new ActionEditDialog(actionToEdit);
            dialog.Owner = Application.Current.MainWindow;
            
            if (dialog.ShowDialog() == true)
            {
                // Заменяем действие в списке
                int index = CurrentActions.IndexOf(actionToEdit);
                if (index >= 0)
                {
                    // Assigning through the indexer replaces the action in place, so its position
                    // is kept. If the action is no longer in the list, the edited result is
                    // dropped.
                    CurrentActions[index] = dialog.EditedAction;
                    
                    // Обновляем макрос
                    if (CurrentMacro != null)
                    {
                        CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
                        CurrentMacro.CalculateExecutionTime();
                        
                        // Если это SelectedMacro, обновляем UI
                        if (SelectedMacro == CurrentMacro)
                        {
                            RefreshUI();
                        }
                        
                        _hasChanges = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при редактировании действия: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AddWaitAction()
    {
        if (IsRecording || IsPlaying)
            return;
        
        try
        {
            var inputDialog = new InputDialog("Добавить ожидание", "Введите время ожидания в миллисекундах:");
            inputDialog.Owner = Application.Current.MainWindow;
            
            // All three must hold: the dialog was confirmed, the text parses as an int, and the
            // value is positive. For example, input of 0 or abc adds nothing.
            if (inputDialog.ShowDialog() == true && 
                int.TryParse(inputDialog.Answer, out int waitTime) && 
                waitTime > 0)
            {
                var waitAction = new MacroAction
                {
                    Type = ActionType.Wait,
                    WaitTime = waitTime,
                    Timestamp = DateTime.Now
                };
                
                // Определяем индекс для вставки: после выбранного элемента или в конец списка
                int insertIndex;
                
                // A single SelectedAction decides the position first. For example, a selection at
                // index 2 inserts at index 3.
                if (SelectedAction != null)
                {
                    // Если выбран один элемент
                    insertIndex = CurrentActions.IndexOf(SelectedAction) + 1;
                }
                else
                {
                    // Если выбрано несколько элементов, берем позицию последнего
                    var selectedItems = GetSelectedItems();
                    if (selectedItems != null && selectedItems.Count > 0)
                    {
                        // With several actions selected, the wait goes after the highest selected
                        // index. For example, selected indices 1 and 4 give position 5.
                        insertIndex = selectedItems.Max(item => CurrentActions.IndexOf(item)) + 1;
                    }
                    else
                    {
                        // With no selection, the wait is appended at the end.
                        insertIndex = CurrentActions.Count;
                    }
                }
                
                // Вставляем действие в нужную позицию
                if (insertIndex >= CurrentActions.Count)
                {
                    // An index equal to or past the end appends, so Insert only gets positions
                    // inside the list.
                    CurrentActions.Add(waitAction);
                }
                else
                {
                    CurrentActions.Insert(insertIndex, waitAction);
                }
                
                // Обновляем макрос
                if (CurrentMacro != null)
                {
                    CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
                    CurrentMacro.CalculateExecutionTime();
                    
                    // Если это SelectedMacro, обновляем UI
                    if (SelectedMacro == CurrentMacro)
                    {
                        RefreshUI();
                    }
                    
                    _hasChanges = true;
                }
                
                // Выбираем новое действие
                SelectedAction = waitAction;
                
                // Reported one-based: an insert index of 3 appears as position 4.
                StatusMessage = $"Добавлено ожидание {waitTime}мс на позицию {insertIndex + 1}";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при добавлении ожидания: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MacroRecorder_ActionRecorded(object? sender, MacroAction e)
    {
        try
        {
            // Adds to the bound collection on the UI thread. During recording the change handler's
            // guard is false, so this method copies the list into CurrentMacro itself.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Добавляем действие в текущий список
                CurrentActions.Add(e);
                
                // Обновляем текущий макрос с новыми действиями
                if (CurrentMacro != null)
                {
                    CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
                    CurrentMacro.CalculateExecutionTime();
                    
                    // Если текущий макрос - тот же, что и выбранный, обновляем UI
                    if (SelectedMacro == CurrentMacro)
                    {
                        RefreshUI();
                    }
                }
            });
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при записи действия: {ex.Message}");
        }
    }

    /// <summary>
    /// The tuple carries the progress value, the index of the action being executed, and that
    /// action.
    /// </summary>
    private void MacroRecorder_PlaybackProgress(object? sender, (int progress, int actionIndex, MacroAction? currentExecutingAction) e)
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                PlaybackProgress = e.progress;
                CurrentActionIndex = e.actionIndex;
                CurrentExecutingAction = e.currentExecutingAction;
                
                // Прокрутка к текущему элементу в ListView при воспроизведении
                if (IsPlaying && e.currentExecutingAction != null && CurrentActions.Contains(e.currentExecutingAction))
                {
                    SelectedAction = e.currentExecutingAction;
                    // The list view is found by name; without it, only the selection changes.
                    var listView = Application.Current.MainWindow.FindName("ActionsListView") as System.Windows.Controls.ListView;
                    if (listView != null)
                    {
                        listView.ScrollIntoView(e.currentExecutingAction);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при обновлении прогресса воспроизведения: {ex.Message}");
        }
    }

    private void StartRecording()
    {
        try
        {
            // Starting is delayed so there is time to switch windows. The countdown window shows 3
            // while a one-shot timer of the same length starts the recording.
            System.Console.WriteLine("StartRecording() вызван");
            
            // Запускаем обратный отсчет перед началом записи через MainWindow
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // Отображаем обратный отсчет во всплывающем окне
                mainWindow.ShowCountdown(3);
                
                // Создаем таймер для начала записи после обратного отсчета
                var delayTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3) // 3 секунды на подготовку
                };
                
                // The timer stops itself on its first tick, so recording starts exactly once per
                // call.
                delayTimer.Tick += (s, e) =>
                {
                    delayTimer.Stop();
                    ActuallyStartRecording();
                };
                
                delayTimer.Start();
                // IsRecording stays false until the timer fires, so the status line reflects the
                // waiting state.
                StatusMessage = "Подготовка к записи...";
            }
            else
            {
                // Если не удалось получить доступ к MainWindow, начинаем сразу
                ActuallyStartRecording();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при запуске записи: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    // Фактический запуск записи после обратного отсчета
    private void ActuallyStartRecording()
    {
        try
        {
            // The placeholder macro gets a name with a yyyyMMdd_HHmmss timestamp and the default
            // speed of 100.
            System.Console.WriteLine("ActuallyStartRecording() вызван");
            
            // Создаем новый макрос
            var newMacro = new Macro
            {
                Name = $"Новая запись_{DateTime.Now:yyyyMMdd_HHmmss}",
                CreationDate = DateTime.Now,
                PlaybackSpeed = 100
            };
            
            // Добавляем в список макросов с именем "Новая запись_ДАТА"
            SavedMacros.Add(newMacro);
            
            // Устанавливаем новый макрос как выбранный. Это делается до смены CurrentMacro, чтобы
            // автосохранение в SelectMacro записало несохраненные правки в прежний макрос.
            SelectedMacro = newMacro;
            
            // Делаем его текущим макросом
            CurrentMacro = newMacro;
            
            // Очищаем действия
            CurrentActions.Clear();
            
            // CurrentActions was cleared above while IsRecording was still false, so the change
            // handler set _hasChanges. The flag is reset just below.
            _macroRecorder.StartRecording();
            IsRecording = true;
            // Recording itself does not set the flag, because the change handler is inactive while
            // IsRecording is true.
            _hasChanges = false;
            
            // Сбрасываем оригинальный макрос
            _originalMacro = null;
            
            // The new, still empty macro is written to the file straight away. With no snapshot,
            // SelectMacro's auto-save skips it.
            SaveMacrosToFile();
            RefreshUI();
            
            // IsRecording changed, so command state and edit controls need the computed flag
            // again.
            OnPropertyChanged(nameof(CanEditActions));
            System.Console.WriteLine("Запись начата успешно");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при начале записи: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StopRecording()
    {
        try
        {
            // Guards against a second stop, for example from the Ctrl+S hotkey after the button
            // was already used.
            if (!IsRecording)
                return;
                
            // Получаем макрос из рекордера
            CurrentMacro = _macroRecorder.StopRecording();
            
            // Обновляем действия в макросе
            CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
            // The list the view collected during recording replaces the actions of the macro
            // returned by the recorder.
            CurrentMacro.CalculateExecutionTime();
            
            // Теперь заменяем временную запись на готовый макрос
            int index = SavedMacros.IndexOf(SelectedMacro);
            // The placeholder added at start is swapped for the finished macro in the same slot.
            // If it is no longer in the list, IndexOf gives -1 and nothing is replaced.
            if (index >= 0)
            {
                SavedMacros[index] = CurrentMacro;
                // Принудительно обновляем UI
                RefreshUI();
            }

            // Set before the status line, because this setter overwrites StatusMessage.
            IsRecording = false;
            
            // Автоматически сохраняем макрос после записи
            // ВАЖНО: Используем единый способ сохранения всех макросов
            
            // Если это первый макрос, сохраняем сразу
            if (SavedMacros.Count <= 1)
            {
                // Both branches write the full list; they differ only in the message. With one
                // macro the message names it.
                SaveMacrosToFile();
                StatusMessage = $"Макрос '{CurrentMacro.Name}' сохранен";
            }
            else
            {
                // Во всех остальных случаях тоже сохраняем все макросы
                SaveMacrosToFile();
                StatusMessage = "Запись остановлена";
            }
            
            OnPropertyChanged(nameof(CanEditActions));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при остановке записи: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            // On failure the flag is still turned off, so the recording commands become available
            // again.
            IsRecording = false;
            OnPropertyChanged(nameof(CanEditActions));
        }
    }

    private void PlaySelectedMacro()
    {
        if (SelectedMacro == null)
            return;

        try
        {
            // Сбрасываем состояния выполнения
            CurrentExecutingAction = null;
            // Clears the stop position left by an earlier run, so HasStoppedAction and
            // CurrentActionDisplay become empty.
            CurrentActionIndex = -1;
            
            // Сбрасываем сообщение остановки
            OnPropertyChanged(nameof(HasStoppedAction));
            
            // Свернуть окно приложения перед воспроизведением
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
            
            // Сразу запускаем воспроизведение без задержки
            IsPlaying = true;
            // Minimizing happens before IsPlaying is set. The setter only restores the window when
            // it is set to false.
            PlaybackProgress = 0;
            
            // Создаем новый токен отмены
            if (_playbackCancellation != null)
            {
                // The previous source is disposed before replacement; StopPlayback has already
                // cancelled it.
                _playbackCancellation.Dispose();
            }
            _playbackCancellation = new CancellationTokenSource();
            
            // Обновляем состояние кнопок редактирования
            OnPropertyChanged(nameof(CanEditActions));
            
            // Убедимся, что скорость и количество повторений имеют корректные значения
            int repeatCount = SelectedMacro.RepeatCount;
            // Settings are repaired on local values only; the stored macro is untouched. For
            // example, a stored count of 0 plays once, and a speed of -5 plays at 100.
            if (repeatCount <= 0) repeatCount = 1;
            
            double playbackSpeed = SelectedMacro.PlaybackSpeed;
            if (playbackSpeed <= 0) playbackSpeed = 100;
            
            // The macro handed to playback is built from these repaired values. It has its own
            // list of the same action objects, so edits to SelectedMacro's list during playback do
            // not change what is played.
            int pause = SelectedMacro.PauseBetweenRepeats;
            if (pause < 0) pause = 0;
            
            // Создаем копию макроса с проверенными параметрами
            var playbackMacro = new Macro
            {
                Name = SelectedMacro.Name,
                Actions = new List<MacroAction>(SelectedMacro.Actions),
                RepeatCount = repeatCount,
                IsLooped = SelectedMacro.IsLooped,
                PlaybackSpeed = playbackSpeed,
                PauseBetweenRepeats = pause
            };
            
            // Установка общего количества повторов для отображения
            TotalRepeatCount = SelectedMacro.IsLooped ? -1 : repeatCount;
            // Looped playback stores -1, so RepeatCountDisplay shows the infinity sign. A count of
            // 1 hides the display.
            OnPropertyChanged(nameof(TotalRepeatCount));
            OnPropertyChanged(nameof(RepeatCountDisplay));
            
            System.Console.WriteLine($"Запуск воспроизведения макроса: {playbackMacro.Name}");
            System.Console.WriteLine($"Повторений: {playbackMacro.RepeatCount}, Зациклен: {playbackMacro.IsLooped}, Скорость: {playbackMacro.PlaybackSpeed}%, Пауза: {playbackMacro.PauseBetweenRepeats}с");
            System.Console.WriteLine($"Действий в макросе: {playbackMacro.Actions.Count}");
            
            // Запускаем воспроизведение в отдельном потоке
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Blocks a pool thread until PlayMacro returns. The token is read from the
                    // field when this runs. Normal completion is reported through the
                    // PlaybackComplete event.
                    _macroRecorder.PlayMacro(playbackMacro, _playbackCancellation.Token);
                }
                catch (Exception ex)
                {
                    // Exceptions from playback are brought back to the UI thread. State and
                    // controls are reset there, and the window is restored whether or not it was
                    // minimized.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsPlaying = false;
                        StatusMessage = $"Ошибка: {ex.Message}";
                        OnPropertyChanged(nameof(CanEditActions));
                        
                        // Восстанавливаем окно при ошибке
                        Application.Current.MainWindow.Show();
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                        Application.Current.MainWindow.Activate();
                    });
                    
                    System.Console.WriteLine($"Ошибка воспроизведения: {ex.Message}");
                    System.Console.WriteLine(ex.StackTrace);
                }
            });
        }
        catch (Exception ex)
        {
            // A failure before the worker starts puts the flags back at once.
            MessageBox.Show($"Ошибка при запуске воспроизведения: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            IsPlaying = false;
            OnPropertyChanged(nameof(CanEditActions));
        }
    }

    private void StopPlayback()
    {
        try
        {
            // Cancels the token and also asks the recorder to stop. The UI state is reset here
            // without waiting for PlaybackComplete.
            if (_playbackCancellation != null)
            {
                _playbackCancellation.Cancel();
            }
            
            // Принудительно останавливаем воспроизведение
            _macroRecorder.StopPlayback();
            
            // Немедленно обновляем состояние UI
            IsPlaying = false;
            
            // Включаем режим редактирования
            OnPropertyChanged(nameof(HasStoppedAction));
            OnPropertyChanged(nameof(CanEditActions));

            // Set after IsPlaying, because that setter overwrites StatusMessage. The last reported
            // action stays in place, which makes HasStoppedAction true.
            if (CurrentExecutingAction != null)
            {
                StatusMessage = $"Остановлено на: {CurrentExecutingAction}";
            }
            else
            {
                StatusMessage = "Воспроизведение остановлено";
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при остановке воспроизведения: {ex.Message}");
            IsPlaying = false;
            OnPropertyChanged(nameof(CanEditActions));
        }
    }

    private Macro CloneMacro(Macro original)
    {
        try
        {
            // Copies the macro's settings and builds a new MacroAction for each action. The clone
            // and the original share no objects, so editing one does not change the other. Only
            // the listed action properties are carried over.
            var clone = new Macro
            {
                Name = original.Name,
                CreationDate = original.CreationDate,
                RepeatCount = original.RepeatCount,
                IsLooped = original.IsLooped,
                PlaybackSpeed = original.PlaybackSpeed,
                PauseBetweenRepeats = original.PauseBetweenRepeats,
                ExecutionTime = original.ExecutionTime,
                Actions = new List<MacroAction>()
            };
        
            foreach (var action in original.Actions)
            {
                clone.Actions.Add(new MacroAction
                {
                    Type = action.Type,
                    X = action.X,
                    Y = action.Y,
                    MouseButton = action.MouseButton,
                    KeyCode = action.KeyCode,
                    WaitTime = action.WaitTime,
                    Timestamp = action.Timestamp
                });
            }
            
            return clone;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при клонировании макроса: {ex.Message}");
            // Rethrown after logging, so the caller's own catch block reports the error.
            throw;
        }
    }
    
    private void SaveMacro()
    {
        if (CurrentMacro == null || CurrentActions.Count == 0)
            return;

        try
        {
            // The current macro is updated in place first. It keeps the current actions even
            // though a copy is what gets the new name, and SaveMacrosToFile below writes both.
            CurrentMacro.Actions = new List<MacroAction>(CurrentActions);
            CurrentMacro.CalculateExecutionTime();
            
            // Запрашиваем имя для сохранения копии
            var inputDialog = new InputDialog("Сохранение копии макроса", "Введите имя макроса:");
            inputDialog.Owner = Application.Current.MainWindow;
            // Suggests the current name with _копия_ and a yyyyMMdd_HHmmss timestamp. The user can
            // edit it; blank input cancels the copy.
            inputDialog.Answer = $"{CurrentMacro.Name}_копия_{DateTime.Now:yyyyMMdd_HHmmss}";
            
            if (inputDialog.ShowDialog() == true)
            {
                string newName = inputDialog.Answer;
                if (!string.IsNullOrWhiteSpace(newName))
                {
                    // Создаем копию макроса с новым именем
                    var copy = CloneMacro(CurrentMacro);
                    copy.Name = newName;
                    copy.CreationDate = DateTime.Now;
                    
                    // Добавляем в коллекцию
                    SavedMacros.Add(copy);
                    
                    // Делаем копию текущим макросом. SelectedMacro задается первым, чтобы
                    // автосохранение в SelectMacro относилось к исходному макросу, а не к копии.
                    SelectedMacro = copy;
                    // Assigned explicitly, because SelectMacro sets CurrentMacro only when neither
                    // recording nor playback is running.
                    CurrentMacro = copy;
                    
                    // Сохраняем все макросы
                    SaveMacrosToFile();
                    
                    // Обновляем UI
                    RefreshUI();
                    
                    StatusMessage = $"Создана копия макроса: {copy.Name}";
                    
                    // Сбрасываем флаг изменений
                    _hasChanges = false;
                }
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Ошибка при сохранении копии макроса: {ex.Message}");
            StatusMessage = $"Ошибка при сохранении копии: {ex.Message}";
        }
    }

    private void LoadMacros()
    {
        try
        {
            // The same location that SaveMacrosToFile writes to.
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KeyClicker", "macros.xml");
            
            // With no file, the list and status are left as they were.
            if (File.Exists(filePath))
            {
                var serializer = new XmlSerializer(typeof(List<Macro>));
                using (var reader = new StreamReader(filePath))
                {
                    // Deserialization happens before Clear, so a broken file leaves the current
                    // list intact and only the status reports the error.
                    var macros = (List<Macro>)serializer.Deserialize(reader);
                    SavedMacros.Clear();
                    
                    foreach (var macro in macros)
                    {
                        // Пересчитываем время выполнения
                        macro.CalculateExecutionTime();
                        // Loaded macros get their execution time recomputed before they are
                        // listed.
                        SavedMacros.Add(macro);
                    }
                }
                
                StatusMessage = $"Загружено {SavedMacros.Count} макросов";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка при загрузке макросов: {ex.Message}";
            System.Console.WriteLine($"Подробная ошибка загрузки: {ex}");
        }
    }

    private void SaveMacrosToFile()
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KeyClicker");
            // The folder is created on the first save.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            var filePath = Path.Combine(directory, "macros.xml");
            var serializer = new XmlSerializer(typeof(List<Macro>));
            
            // StreamWriter truncates an existing file, so the whole list is rewritten each time.
            using (var writer = new StreamWriter(filePath))
            {
                // Errors are turned into a status message and not rethrown, so callers' catch
                // blocks never see a failed write.
                serializer.Serialize(writer, SavedMacros.ToList());
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка при сохранении макросов: {ex.Message}";
            System.Console.WriteLine($"Подробная ошибка сохранения: {ex}");
        }
    }

    private void EditMacro()
    {
        if (SelectedMacro == null)
            return;
            
        try
        {
            // The dialog is given the stored macro object itself, not a copy.
            var editDialog = new MacroEditDialog(SelectedMacro);
            editDialog.Owner = Application.Current.MainWindow;
            
            if (editDialog.ShowDialog() == true)
            {
                // If settings edits are pending, a new version is cloned from the selected macro
                // and selected. The original keeps those settings in memory too, because the
                // setters wrote into it. Selecting the new version runs SelectMacro while
                // _hasChanges is still true, so the previous macro may be auto-saved first. With
                // no pending edits, the macro is updated in place.
                if (_hasChanges)
                {
                    // Создаем новый макрос с измененными параметрами
                    var newMacro = CloneMacro(SelectedMacro);
                    // The new version's name gets _NEW_ and a yyyyMMdd_HHmmss timestamp, and its
                    // creation time is the current time.
                    newMacro.Name = $"{SelectedMacro.Name}_NEW_{DateTime.Now:yyyyMMdd_HHmmss}";
                    newMacro.CreationDate = DateTime.Now;
                    
                    // Переносим все новые параметры
                    newMacro.RepeatCount = SelectedMacro.RepeatCount;
                    newMacro.IsLooped = SelectedMacro.IsLooped;
                    newMacro.PlaybackSpeed = SelectedMacro.PlaybackSpeed;
                    newMacro.PauseBetweenRepeats = SelectedMacro.PauseBetweenRepeats;
                    
                    // Пересчитываем время выполнения
                    newMacro.CalculateExecutionTime();
                    
                    // Добавляем в список новый макрос
                    SavedMacros.Add(newMacro);
                    
                    // Делаем новый макрос выбранным
                    SelectedMacro = newMacro;
                    
                    // Сохраняем все макросы
                    SaveMacrosToFile();
                    
                    // Обновляем UI
                    RefreshUI();
                    
                    StatusMessage = $"Создана новая версия макроса: {newMacro.Name}";
                }
                else
                {
                    // Обновляем выбранный макрос и имя в снимке, ведь диалог мог его изменить
                    if (_originalMacro != null && SelectedMacro == CurrentMacro)
                        _originalMacro.Name = SelectedMacro.Name;
                    // Recomputed because settings such as speed affect the estimated execution
                    // time.
                    SelectedMacro.CalculateExecutionTime();
                    
                    // Обновляем UI
                    RefreshUI();
                    
                    // Сохраняем макросы
                    SaveMacrosToFile();
                    
                    StatusMessage = $"Макрос '{SelectedMacro.Name}' обновлен";
                }
                
                // Сбрасываем флаг изменений
                _hasChanges = false;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при редактировании макроса: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowHelp()
    {
        try
        {
            var helpDialog = new HelpDialog();
            helpDialog.Owner = Application.Current.MainWindow;
            helpDialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при отображении справки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportMacro()
    {
        if (SelectedMacro == null)
            return;
            
        try
        {
            // The file name defaults to the macro's name with an .xml extension.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "XML файлы (*.xml)|*.xml",
                Title = "Экспорт макроса",
                FileName = $"{SelectedMacro.Name}.xml"
            };
            
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Создаем список с одним макросом для экспорта
                    var export = new List<Macro> { SelectedMacro };
                    // Written as a one-item List<Macro>, the same shape as macros.xml, so
                    // ImportMacro and LoadMacros can read it.
                    var serializer = new XmlSerializer(typeof(List<Macro>));
                    
                    using (var writer = new StreamWriter(saveFileDialog.FileName))
                    {
                        serializer.Serialize(writer, export);
                    }
                    
                    StatusMessage = $"Макрос '{SelectedMacro.Name}' экспортирован";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при экспорте макроса: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при подготовке к экспорту: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportMacro()
    {
        try
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "XML файлы (*.xml)|*.xml",
                Title = "Импорт макроса"
            };
            
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(List<Macro>));
                    
                    using (var reader = new StreamReader(openFileDialog.FileName))
                    {
                        // Each file is read as a List<Macro>, and every macro in it is appended to
                        // the saved list.
                        var importedMacros = (List<Macro>)serializer.Deserialize(reader);
                        
                        // Проверяем дубликаты имен и добавляем суффикс при необходимости
                        foreach (var macro in importedMacros)
                        {
                            bool nameExists = false;
                            // Names are checked against SavedMacros, which also holds macros added
                            // earlier in this loop. A renamed name is not checked again.
                            foreach (var existingMacro in SavedMacros)
                            {
                                if (existingMacro.Name == macro.Name)
                                {
                                    nameExists = true;
                                    break;
                                }
                            }
                            
                            if (nameExists)
                            {
                                // A clash adds a suffix with the time in HH-mm-ss form. For
                                // example, an existing name Test becomes Test followed by the
                                // import time.
                                macro.Name = $"{macro.Name} (импорт {DateTime.Now:HH-mm-ss})";
                            }
                            
                            // Пересчитываем время выполнения
                            macro.CalculateExecutionTime();
                            
                            // Убеждаемся, что скорость воспроизведения установлена корректно
                            if (macro.PlaybackSpeed <= 0)
                            {
                                macro.PlaybackSpeed = 100; // Устанавливаем 100% по умолчанию
                            }
                            
                            // Добавляем в список
                            SavedMacros.Add(macro);
                        }
                        
                        // Сохраняем обновленный список макросов
                        SaveMacrosToFile();
                        
                        // Принудительно обновляем UI
                        RefreshUI();
                        
                        // The count includes every imported macro, renamed ones as well.
                        StatusMessage = $"Импортировано {importedMacros.Count} макросов";
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при импорте макросов: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при подготовке к импорту: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed. Most calls
    /// here pass nameof explicitly, because they notify other properties.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
} 
