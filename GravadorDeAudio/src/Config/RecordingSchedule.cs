/*
 * Stores recording schedules, one-shot or weekly, and decides when each should start and stop.
 * RecordingSchedule holds a plan's data. ScheduleRules turns weekly settings into concrete UTC
 * windows, validates plans and detects overlaps. RecordingScheduleBook keeps the list and persists
 * each change through a callback before adopting it. It drives a single running occurrence through
 * Poll, then ConfirmStarted once capture has begun, then Finish. RecordingScheduler is a separate
 * single-plan state machine with the same Poll-then-ConfirmStarted order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GravadorDeAudio.Config
{
  public sealed class RecordingSchedule
  {
    public string Id { get; set; }
    public string Title { get; set; }
    public bool Enabled { get; set; }
    public bool RepeatWeekly { get; set; }
    /// <summary>
    /// Bit mask of weekdays where bit i matches DayOfWeek i, so Sunday is bit 0. Validation accepts
    /// only the low seven bits, with at least one set.
    /// </summary>
    public int WeekDays { get; set; }
    /// <summary>
    /// Its time of day is the start time of each weekly occurrence. Its date is the first day an
    /// occurrence may fall on. WeeklyEndLocal minus this value is the occurrence duration, which
    /// may cross midnight.
    /// </summary>
    public DateTime WeeklyStartLocal { get; set; }
    public DateTime WeeklyEndLocal { get; set; }
    /// <summary>
    /// Next only accepts occurrences starting after this instant, so an occurrence that was already
    /// started is not scheduled again.
    /// </summary>
    public DateTime LastOccurrenceStartUtc { get; set; }
    public string LastResult { get; set; }
    public RecordingProfile Options { get; set; }

    public RecordingSchedule()
    {
      // The "N" format gives 32 hex digits without hyphens.
      Id = Guid.NewGuid().ToString("N");
      Title = "Gravação agendada";
      Enabled = true;
      LastResult = "";
    }

    /// <summary>
    /// For weekly plans, StartUtc and EndUtc hold the next concrete occurrence, which
    /// ScheduleRules.Next rewrites in place.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public bool Started { get; set; }
    public bool KeepComputerAwake { get; set; }
    public bool UseCompressor { get; set; }

    public RecordingSchedule Copy()
    {
      // MemberwiseClone copies every field shallowly, so only Options needs its own copy to keep
      // the two instances independent.
      RecordingSchedule value = (RecordingSchedule)MemberwiseClone();
      value.Options = Options == null ? null : Options.Copy();
      return value;
    }

    public string Describe()
    {
      // For weekly plans, StartUtc and EndUtc are the next computed occurrence, hence the label
      // before the dates.
      string repeat = RepeatWeekly ? ScheduleRules.DayNames(WeekDays) + ". Próxima ocorrência: " : "";
      return repeat + "Início: " + StartUtc.ToLocalTime().ToString("dd/MM/yyyy 'às' HH:mm", CultureInfo.InvariantCulture) +
        ". Término: " + EndUtc.ToLocalTime().ToString("dd/MM/yyyy 'às' HH:mm", CultureInfo.InvariantCulture) + ".";
    }

    public static RecordingSchedule FromLocal(DateTime start, DateTime end, bool keepAwake)
    {
      // Unspecified kind makes IsInvalidTime, IsAmbiguousTime and ConvertTimeToUtc treat the
      // values as local wall-clock times, whatever kind the caller passed.
      start = DateTime.SpecifyKind(start, DateTimeKind.Unspecified);
      end = DateTime.SpecifyKind(end, DateTimeKind.Unspecified);
      // A skipped hour during a clock change has no UTC equivalent, and a repeated hour has two.
      // Both are refused rather than guessed.
      if (TimeZoneInfo.Local.IsInvalidTime(start) || TimeZoneInfo.Local.IsInvalidTime(end))
        throw new ArgumentException("Esse horário não existe devido à mudança de horário do Windows. Escolha outro horário.");
      if (TimeZoneInfo.Local.IsAmbiguousTime(start) || TimeZoneInfo.Local.IsAmbiguousTime(end))
        throw new ArgumentException("Esse horário ocorre duas vezes devido à mudança de horário do Windows. Escolha outro horário para evitar ambiguidade.");
      return new RecordingSchedule {
        StartUtc = TimeZoneInfo.ConvertTimeToUtc(start),
        EndUtc = TimeZoneInfo.ConvertTimeToUtc(end),
        KeepComputerAwake = keepAwake
      };
    }

  }

  /// <summary>
  /// Single-plan state machine: Arm or Restore puts it in Waiting, Poll moves it to Starting,
  /// ConfirmStarted to Recording, and Poll to Completed. Missed, Cancelled and Failed are the other
  /// ends.
  /// </summary>
  internal sealed class RecordingScheduler
  {
    public RecordingSchedule Plan { get; private set; }
    public ScheduleState State { get; private set; }
    public string Error { get; private set; }
    public bool Active {
      get {
        return State == ScheduleState.Waiting ||
          State == ScheduleState.Starting ||
          State == ScheduleState.Recording;
      }
    }

    internal static string Validate(RecordingSchedule plan, DateTime nowUtc)
    {
      // Requiring UTC kind means times built by FromLocal pass, while values of Local or
      // Unspecified kind are rejected as invalid.
      if (plan == null || plan.StartUtc.Kind != DateTimeKind.Utc || plan.EndUtc.Kind != DateTimeKind.Utc)
        return "Informe uma data e uma hora válidas para o início e o término.";
      if (plan.Started)
        return "Essa gravação agendada já foi iniciada. Crie um novo agendamento.";
      if (plan.StartUtc <= nowUtc)
        return "O início precisa ser uma data e uma hora futuras.";
      if (plan.EndUtc <= plan.StartUtc)
        return "O término precisa ser depois do início. Se terminar no dia seguinte, altere também a data de término.";
      return null;
    }

    public void Arm(RecordingSchedule plan, DateTime nowUtc)
    {
      // Only one plan can be armed. A finished, missed, cancelled or failed plan does not block a
      // new one.
      if (Active)
        throw new InvalidOperationException("Já existe um agendamento ativo. Cancele o anterior para criar outro.");
      string validation = Validate(plan, nowUtc);
      if (validation != null)
        throw new ArgumentException(validation);
      // Storing a copy keeps later edits by the caller from changing the armed plan.
      Plan = plan.Copy();
      Error = null;
      State = ScheduleState.Waiting;
    }

    public bool Restore(RecordingSchedule plan, DateTime nowUtc)
    {
      if (plan == null)
        return false;
      // Plan is replaced before the checks, so a rejected restore still exposes the plan alongside
      // the Missed or Failed state and its message.
      Plan = plan.Copy();
      // A plan that had started before the program closed is not resumed, because the capture it
      // began cannot be continued.
      if (plan.Started) {
        Fail("A gravação agendada já tinha sido iniciada antes de o programa fechar. Ela não será reiniciada automaticamente. Confira o arquivo salvo e, se precisar, faça outro agendamento.");
        return false;
      }
      string validation = Validate(plan, nowUtc);
      if (validation != null) {
        State = ScheduleState.Missed;
        Error = "O agendamento não foi retomado: " + validation + " Confira a data e a hora e faça outro agendamento.";
        return false;
      }
      Arm(plan, nowUtc);
      return true;
    }

    public ScheduleCommand Poll(DateTime nowUtc)
    {
      if (State == ScheduleState.Waiting) {
        // End is checked before start so a poll that arrives after the whole window reports Missed
        // instead of starting a recording that would stop at once.
        if (nowUtc >= Plan.EndUtc) {
          State = ScheduleState.Missed;
          Error = "O período agendado já terminou e a gravação não pôde começar. Confira se o computador permaneceu ligado e o gravador aberto.";
          return ScheduleCommand.Missed;
        }
        if (nowUtc >= Plan.StartUtc) {
          // Starting waits for ConfirmStarted, so repeated polls in this state return no command
          // and cannot start twice.
          State = ScheduleState.Starting;
          return ScheduleCommand.Start;
        }
      }
      else if (State == ScheduleState.Recording && nowUtc >= Plan.EndUtc) {
        State = ScheduleState.Completed;
        return ScheduleCommand.Stop;
      }
      return ScheduleCommand.None;
    }

    public void ConfirmStarted()
    {
      if (State != ScheduleState.Starting)
        throw new InvalidOperationException("O agendamento não está aguardando o início da captura.");
      // Only the stored copy is marked. The caller's original plan keeps its own flag.
      Plan.Started = true;
      State = ScheduleState.Recording;
    }

    public void Cancel()
    {
      // Cancelling a plan that has already ended keeps its final state.
      if (Active)
        State = ScheduleState.Cancelled;
    }

    public void Fail(string error)
    {
      Error = error;
      State = ScheduleState.Failed;
    }
  }

  /// <summary>
  /// Result of RecordingScheduleBook.Poll: the command to carry out, a copy of the plan concerned
  /// and, for missed occurrences, a message for the user.
  /// </summary>
  internal sealed class ScheduleAction
  {
    internal ScheduleCommand Command;
    internal RecordingSchedule Plan;
    internal string Message;
  }

  /// <summary>
  /// Keeps the list of schedules with copy-on-write updates. Each change builds a candidate copy
  /// and passes it to the save callback, and the list is replaced only when save returns null.
  /// Revision increases on every change callers may need to redisplay. Public members hand out
  /// copies, so callers never hold the stored objects.
  /// </summary>
  internal sealed class RecordingScheduleBook
  {
    private List<RecordingSchedule> plans;
    private readonly Func<List<RecordingSchedule>, string> save;
    private readonly TimeZoneInfo zone;
    /// <summary>
    /// Copy of the plan whose occurrence is starting or recording. Phase then holds Starting,
    /// Recording or Completed until Finish clears both.
    /// </summary>
    private RecordingSchedule running;
    private ScheduleState phase;
    internal int Revision { get; private set; }
    internal string Error { get; private set; }

    internal RecordingScheduleBook(List<RecordingSchedule> values,
      Func<List<RecordingSchedule>, string> persist, TimeZoneInfo timeZone)
    {
      plans = Copy(values);
      save = persist;
      zone = timeZone;
    }

    private static List<RecordingSchedule> Copy(List<RecordingSchedule> values)
    {
      List<RecordingSchedule> result = new List<RecordingSchedule>();
      if (values != null)
        foreach (RecordingSchedule plan in values)
          if (plan != null)
            result.Add(plan.Copy());
      return result;
    }
    internal List<RecordingSchedule> Snapshot() { return Copy(plans); }
    /// <summary>
    /// Returns a copy, so changing the result does not touch the stored list until it is passed
    /// back through Put or Commit.
    /// </summary>
    internal RecordingSchedule Find(string id)
    {
      foreach (RecordingSchedule plan in plans)
        if (plan.Id == id) return plan.Copy();
      return null;
    }
    internal RecordingSchedule Plan { get { return running == null ? Next : running.Copy(); } }
    /// <summary>
    /// Picks the enabled, not-started plan with the earliest StartUtc. For weekly plans this is the
    /// stored next occurrence. On equal start times the earlier plan in the list wins.
    /// </summary>
    internal RecordingSchedule Next
    {
      get
      {
        RecordingSchedule next = null;
        foreach (RecordingSchedule plan in plans)
          if (plan.Enabled && !plan.Started && (next == null || plan.StartUtc < next.StartUtc))
            next = plan;
        return next == null ? null : next.Copy();
      }
    }
    internal bool Active { get { return running != null || Next != null; } }
    internal bool IsRunning { get { return running != null; } }
    /// <summary>
    /// Counts enabled plans even when no occurrence is pending, so staying awake depends only on
    /// the flags and not on timing.
    /// </summary>
    internal bool NeedsAwake
    {
      get
      {
        foreach (RecordingSchedule plan in plans)
          if (plan.Enabled && plan.KeepComputerAwake)
            return true;
        return false;
      }
    }
    internal ScheduleState State { get { return running == null ? (Next == null ? ScheduleState.None : ScheduleState.Waiting) : phase; } }

    /// <summary>
    /// Save gets the candidate before it is adopted, so a failed save leaves the current list and
    /// revision unchanged.
    /// </summary>
    private string Commit(List<RecordingSchedule> candidate)
    {
      string error = save(candidate);
      if (error != null) return error;
      plans = candidate;
      Revision++;
      return null;
    }

    /// <summary>
    /// Run at load time. It repairs missing or duplicate ids and settles occurrences that were
    /// started or passed while the program was closed. It recomputes weekly plans and disables
    /// plans that are invalid or that clash with an earlier plan in the list. Occurrences in the
    /// past are recorded in LastResult, not replayed.
    /// </summary>
    internal string Restore(DateTime now)
    {
      List<RecordingSchedule> candidate = Copy(plans);
      bool changed = false;
      int affected = 0;
      HashSet<string> ids = new HashSet<string>();
      foreach (RecordingSchedule plan in candidate) {
        // HashSet.Add returns false for an id already seen, so the second of two plans sharing an
        // id gets a fresh one.
        if (string.IsNullOrWhiteSpace(plan.Id) || !ids.Add(plan.Id)) {
          plan.Id = Guid.NewGuid().ToString("N"); ids.Add(plan.Id); changed = true;
        }
        if (!plan.Enabled) continue;
        try {
          if (plan.Started || plan.StartUtc <= now) {
            changed = true; affected++;
            // Raising LastOccurrenceStartUtc to the interrupted start makes Next skip that
            // occurrence even if its window is still open.
            if (plan.Started && plan.LastOccurrenceStartUtc < plan.StartUtc)
              plan.LastOccurrenceStartUtc = plan.StartUtc;
            plan.LastResult = plan.Started ? "A ocorrência anterior foi interrompida ao fechar; não será reiniciada." : "Ocorrência perdida enquanto o programa estava fechado.";
            plan.Started = false;
            if (!plan.RepeatWeekly) { plan.Enabled = false; continue; }
          }
          DateTime before = plan.StartUtc;
          // For weekly plans this calls Next, which moves StartUtc to the next future occurrence.
          // The comparison with before then detects the change.
          string invalid = ScheduleRules.Validate(plan, now, zone);
          if (invalid == null)
            foreach (RecordingSchedule other in candidate) {
              // Each plan is compared only with the plans before it, so in a clash the earlier
              // plan stays enabled and the later one is disabled.
              if (ReferenceEquals(other, plan)) break;
              if (ScheduleRules.Conflict(plan, other, zone)) { invalid = "Conflito com a agenda " + other.Title + "."; break; }
            }
          if (before != plan.StartUtc) changed = true;
          if (invalid != null) {
            plan.Enabled = false;
            plan.LastResult = "Agenda desativada: " + invalid;
            changed = true; affected++;
          }
        }
        catch (ArgumentException) {
          plan.Enabled = false;
          plan.LastResult = "Datas inválidas no agendamento salvo. Edite a agenda.";
          changed = true; affected++;
        }
      }
      if (!changed) return null;
      string error = Commit(candidate);
      if (error != null) {
        // If the restored state cannot be saved, every plan is disabled and the list is still
        // adopted in memory, so nothing fires from data that storage does not reflect.
        foreach (RecordingSchedule plan in candidate) plan.Enabled = false;
        plans = candidate; Revision++; Error = error;
        return "As agendas não foram ativadas porque não foi possível guardar a restauração: " + error;
      }
      return affected <= 0 ? null : "Algumas agendas foram atualizadas ou desativadas. " +
        "Horários passados não foram recuperados; confira o último resultado de cada agenda na lista.";
    }

    internal string Put(RecordingSchedule value, DateTime now)
    {
      if (value == null) return "Informe a agenda.";
      // Editing the running plan would replace it while its occurrence is still in progress.
      if (running != null && value.Id == running.Id) return "Pare a ocorrência atual antes de editar essa agenda.";
      RecordingSchedule plan = value.Copy();
      if (string.IsNullOrWhiteSpace(plan.Id)) plan.Id = Guid.NewGuid().ToString("N");
      string error;
      // Validation runs on the copy, so Next may rewrite its start and end without touching the
      // caller's object.
      try { error = ScheduleRules.Validate(plan, now, zone); }
      catch (ArgumentException ex) { return ex.Message; }
      if (error != null) return error;
      // Conflict ignores the plan with the same id, so an edit is not compared with its own older
      // version.
      foreach (RecordingSchedule other in plans)
        if (ScheduleRules.Conflict(plan, other, zone))
          return "O horário se sobrepõe à agenda '" + other.Title + "'. O gravador faz uma captura por vez. Escolha outro período.";
      List<RecordingSchedule> candidate = Copy(plans);
      int index = candidate.FindIndex(p => p.Id == plan.Id);
      if (index < 0) candidate.Add(plan); else candidate[index] = plan;
      return Commit(candidate);
    }

    internal string Remove(string id)
    {
      if (running != null && id == running.Id) return "Pare a ocorrência atual antes de excluir a agenda.";
      List<RecordingSchedule> candidate = Copy(plans);
      if (candidate.RemoveAll(p => p.Id == id) == 0) return "Agenda não encontrada.";
      return Commit(candidate);
    }

    /// <summary>
    /// Enabling goes through Put so the plan is validated again, its next occurrence is recomputed
    /// and conflicts are checked. Disabling only needs the flag saved.
    /// </summary>
    internal string SetEnabled(string id, bool enabled, DateTime now)
    {
      RecordingSchedule plan = Find(id);
      if (plan == null) return "Agenda não encontrada.";
      if (running != null && id == running.Id) return "Pare a ocorrência atual antes de desativar essa agenda.";
      plan.Enabled = enabled;
      plan.Started = false;
      if (enabled) return Put(plan, now);
      List<RecordingSchedule> candidate = Copy(plans);
      // Find has just located this id in the same list, so FindIndex cannot return -1 here.
      candidate[candidate.FindIndex(v => v.Id == id)] = plan;
      return Commit(candidate);
    }

    /// <summary>
    /// Closes the current occurrence. A one-shot plan, or a weekly plan with no occurrence in the
    /// next 15 days, is disabled. Otherwise Next moves the plan to its next occurrence.
    /// </summary>
    private static void Advance(RecordingSchedule p, DateTime now, TimeZoneInfo zone, string result)
    {
      p.LastResult = result; p.Started = false;
      try { if (!p.RepeatWeekly || !ScheduleRules.Next(p, now, zone)) p.Enabled = false; }
      catch (ArgumentException) { p.Enabled = false; p.LastResult += " Não foi possível calcular a próxima data; edite a agenda."; }
    }

    internal ScheduleAction Poll(DateTime now, bool recorderBusy)
    {
      // While an occurrence is running, nothing else is started. During Starting the caller must
      // call ConfirmStarted before a stop can be issued.
      if (running != null) {
        if (phase == ScheduleState.Recording && now >= running.EndUtc) {
          phase = ScheduleState.Completed; Revision++;
          return new ScheduleAction { Command = ScheduleCommand.Stop, Plan = running.Copy() };
        }
        return new ScheduleAction();
      }
      RecordingSchedule next = Next;
      if (next == null || now < next.StartUtc) return new ScheduleAction();
      List<RecordingSchedule> candidate = Copy(plans);
      RecordingSchedule plan = candidate.Find(p => p.Id == next.Id);
      // A due occurrence is skipped when its window has passed or a manual recording already holds
      // the recorder, and the plan moves to its next occurrence.
      if (now >= next.EndUtc || recorderBusy) {
        string message = recorderBusy ? "A ocorrência não começou porque havia uma gravação manual em andamento." : "O período da ocorrência já terminou. Ela não será recuperada.";
        Advance(plan, now, zone, message);
        string error = Commit(candidate);
        if (error != null) {
          // On a failed save the candidate is adopted in memory anyway, so the same occurrence is
          // not reported again on every poll.
          plans = candidate; Revision++; Error = error;
          message += " Não foi possível guardar a atualização: " + error;
        }
        return new ScheduleAction { Command = ScheduleCommand.Missed, Plan = next, Message = message };
      }
      // Started and LastOccurrenceStartUtc are saved before capture begins. If the program closes
      // mid-recording, Restore finds Started set and reports the occurrence as interrupted.
      plan.Started = true; plan.LastOccurrenceStartUtc = plan.StartUtc;
      plan.LastResult = "Preparando a ocorrência.";
      string saveError = Commit(candidate);
      if (saveError != null) {
        // The stored plan is disabled in place so Next will not offer it again on the following
        // poll.
        foreach (RecordingSchedule item in plans) if (item.Id == next.Id) { item.Enabled = false; item.LastResult = "Falha ao guardar a preparação: " + saveError; }
        Revision++; Error = saveError;
        return new ScheduleAction { Command = ScheduleCommand.Missed, Plan = next, Message = "A agenda não iniciou: não foi possível guardar sua preparação. " + saveError };
      }
      running = plan.Copy(); phase = ScheduleState.Starting; Revision++;
      return new ScheduleAction { Command = ScheduleCommand.Start, Plan = running.Copy() };
    }

    internal void ConfirmStarted()
    {
      if (running == null || phase != ScheduleState.Starting)
        throw new InvalidOperationException("A agenda não está preparando uma ocorrência.");
      phase = ScheduleState.Recording; Revision++;
    }

    /// <summary>
    /// Ends the running occurrence and records its result. The save error is returned, or null.
    /// Running is cleared even when saving fails, so the book can start later occurrences.
    /// </summary>
    internal string Finish(DateTime now, string result)
    {
      if (running == null) return null;
      string id = running.Id;
      List<RecordingSchedule> candidate = Copy(plans);
      RecordingSchedule plan = candidate.Find(p => p.Id == id);
      if (plan != null) Advance(plan, now, zone, result);
      string error = Commit(candidate);
      if (error != null) { plans = candidate; Revision++; Error = error; }
      running = null; phase = ScheduleState.None; Revision++;
      return error;
    }
  }

  internal static class ScheduleRules
  {
    /// <summary>
    /// Example: mask 34 has bits 1 and 5 set, giving "segunda, sexta".
    /// </summary>
    internal static string DayNames(int mask)
    {
      string[] names = { "domingo", "segunda", "terça", "quarta", "quinta", "sexta", "sábado" };
      List<string> result = new List<string>();
      for (int i = 0; i < 7; i++) if ((mask & (1 << i)) != 0) result.Add(names[i]);
      return string.Join(", ", result.ToArray());
    }

    /// <summary>
    /// Builds one day's occurrence in zone: the weekly start time on that date, plus the weekly
    /// duration. Days before the first date, unselected weekdays and times made invalid or
    /// ambiguous by a clock change are rejected. Example: start 22:00, end 01:00 the next day gives
    /// a three-hour window from 22:00 to 01:00.
    /// </summary>
    internal static bool Occurrence(RecordingSchedule plan, DateTime day, TimeZoneInfo zone, out DateTime start, out DateTime end)
    {
      start = end = DateTime.MinValue;
      if (day.Date < plan.WeeklyStartLocal.Date || (plan.WeekDays & (1 << (int)day.DayOfWeek)) == 0) return false;
      DateTime localStart = DateTime.SpecifyKind(day.Date + plan.WeeklyStartLocal.TimeOfDay, DateTimeKind.Unspecified);
      DateTime localEnd = localStart + (plan.WeeklyEndLocal - plan.WeeklyStartLocal);
      if (zone.IsInvalidTime(localStart) || zone.IsInvalidTime(localEnd) ||
          zone.IsAmbiguousTime(localStart) || zone.IsAmbiguousTime(localEnd)) return false;
      start = TimeZoneInfo.ConvertTimeToUtc(localStart, zone);
      end = TimeZoneInfo.ConvertTimeToUtc(localEnd, zone);
      // A clock change inside the window can shift the UTC difference, so the result is only
      // accepted when it still has positive length.
      return end > start;
    }

    /// <summary>
    /// For one-shot plans, only reports whether the plan is still pending. For weekly plans, writes
    /// the first qualifying occurrence into StartUtc and EndUtc and returns whether one was found.
    /// </summary>
    internal static bool Next(RecordingSchedule plan, DateTime now, TimeZoneInfo zone)
    {
      if (!plan.RepeatWeekly)
        return plan.StartUtc > now && !plan.Started;
      DateTime localNow = TimeZoneInfo.ConvertTimeFromUtc(now, zone);
      DateTime day = localNow.Date;
      if (day < plan.WeeklyStartLocal.Date) day = plan.WeeklyStartLocal.Date;
      // Fifteen consecutive days hold each weekday at least twice, so a passed or
      // clock-change-rejected occurrence today still leaves the same weekday next week in range.
      const int span = 15;
      for (int i = 0; i < span; i++) {
        DateTime start, end;
        if (Occurrence(plan, day.AddDays(i), zone, out start, out end) &&
            start > now && start > plan.LastOccurrenceStartUtc) {
          plan.StartUtc = start; plan.EndUtc = end; plan.Started = false;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Weekly plans are changed by this call, because Next stores the next occurrence in them.
    /// </summary>
    internal static string Validate(RecordingSchedule plan, DateTime now, TimeZoneInfo zone)
    {
      if (plan == null) return "Informe o agendamento.";
      if (string.IsNullOrWhiteSpace(plan.Title)) return "Informe um nome para o agendamento.";
      if (plan.Options == null) return "O agendamento precisa das opções de gravação.";
      string error = plan.Options.Validate();
      if (error != null) return error;
      if (plan.RepeatWeekly) {
        TimeSpan duration = plan.WeeklyEndLocal - plan.WeeklyStartLocal;
        // Any bit above the seventh is refused along with an empty mask.
        if ((plan.WeekDays & 0x7f) == 0 || (plan.WeekDays & ~0x7f) != 0)
          return "Escolha pelo menos um dia da semana.";
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromDays(7))
          return "A duração semanal precisa ser positiva e de até sete dias. Confira também a data de término.";
        if (!Next(plan, now, zone))
          return "Não foi possível calcular uma próxima ocorrência válida. Confira os horários.";
        // Checks the plan against itself. Example: Monday and Tuesday selected with a 30-hour
        // duration make Monday's window run into Tuesday's start.
        List<RecordingSchedule> windows = Windows(plan, plan.WeeklyStartLocal.Date, zone);
        for (int i = 0; i < windows.Count; i++)
          for (int j = i + 1; j < windows.Count; j++)
            if (Overlaps(windows[i], windows[j]))
              return "A duração se sobrepõe a outro dia escolhido nessa mesma agenda.";
      }
      else {
        // One-shot plans need UTC-kind times, a future start and an end after the start.
        error = RecordingScheduler.Validate(plan, now);
        if (error != null) return error;
      }
      return null;
    }

    /// <summary>
    /// Half-open intervals: a window ending exactly when another starts does not count as an
    /// overlap.
    /// </summary>
    private static bool Overlaps(RecordingSchedule a, RecordingSchedule b)
    {
      return a.StartUtc < b.EndUtc && b.StartUtc < a.EndUtc;
    }

    /// <summary>
    /// Lists a weekly plan's occurrences from seven days before the anchor to fourteen days after,
    /// as bare schedules holding only StartUtc and EndUtc. A one-shot plan is its own single
    /// window.
    /// </summary>
    private static List<RecordingSchedule> Windows(RecordingSchedule plan, DateTime anchor, TimeZoneInfo zone)
    {
      List<RecordingSchedule> result = new List<RecordingSchedule>();
      if (!plan.RepeatWeekly) { result.Add(plan); return result; }
      for (int i = -7; i <= 14; i++) {
        DateTime start, end;
        if (Occurrence(plan, anchor.AddDays(i), zone, out start, out end))
          result.Add(new RecordingSchedule { StartUtc = start, EndUtc = end });
      }
      return result;
    }

    internal static bool Conflict(RecordingSchedule a, RecordingSchedule b, TimeZoneInfo zone)
    {
      if (!a.Enabled || !b.Enabled || a.Id == b.Id) return false;
      if (!a.RepeatWeekly && !b.RepeatWeekly) return Overlaps(a, b);
      // With two weekly plans the later first date is used, since neither has occurrences before
      // its own. With one weekly plan the one-shot's local start date is used, so windows are
      // built around that moment.
      DateTime anchor = a.RepeatWeekly
        ? (b.RepeatWeekly ? (a.WeeklyStartLocal.Date > b.WeeklyStartLocal.Date ? a.WeeklyStartLocal.Date : b.WeeklyStartLocal.Date)
           : TimeZoneInfo.ConvertTimeFromUtc(b.StartUtc, zone).Date)
        : TimeZoneInfo.ConvertTimeFromUtc(a.StartUtc, zone).Date;
      // Clamping to each weekly plan's first date keeps the scan on days where Occurrence can
      // return windows.
      if (a.RepeatWeekly && anchor < a.WeeklyStartLocal.Date) anchor = a.WeeklyStartLocal.Date;
      if (b.RepeatWeekly && anchor < b.WeeklyStartLocal.Date) anchor = b.WeeklyStartLocal.Date;
      foreach (RecordingSchedule one in Windows(a, anchor, zone))
        foreach (RecordingSchedule two in Windows(b, anchor, zone))
          if (Overlaps(one, two)) return true;
      return false;
    }
  }
}
