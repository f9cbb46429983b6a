/*
 * Runs two device diagnostics, one for offset-type settings and one for RIT clearing, and records
 * each outcome as a DiagTestResult in the shared _tests list while logging progress through Log.
 * Both tests first check _definition.Commands and skip when the command key is missing. They then
 * take one of two paths depending on CanReadBack: a write-only path that can only confirm the
 * device accepted the command, or a verify path. The verify path writes, calls ReadBackAsync to
 * refresh the cached device state, and compares the cached value against the expected one within a
 * 20 Hz tolerance. Cancellation is rethrown to the caller, while other exceptions become Fail
 * results. Prior values are written back in finally blocks using CancellationToken.None.
 */
using System.Diagnostics;
using LORVOLIA.Core.Handbook;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Tam cihaz teşhis bataryası.
/// </summary>
internal sealed partial class DiagnosticsRunner
{
   /// <summary>
   /// Ofset tipi bir ayarın write-then-read testi. Geri okuma varsa +1230 ve -1230 yazılır,
   /// cihazdan geri okunur ve ±20 toleransla karşılaştırılır; yoksa tek yazma yapılır.
   /// Orijinal değer her durumda geri yüklenir.
   /// </summary>
   private async Task RunOffsetWriteReadTestAsync(
      string commandKey,
      string name,
      Func<int> getValue,
      string readKey,
      Func<int, CancellationToken, Task<CommandResult>> setValue,
      CancellationToken ct,
      string refreshKey)
   {
      // Writing +1230 and then -1230 checks both signs, and each must read back within Tolerance.
      // For example, writing 1230 and reading 1245 passes because the difference is 15, while
      // reading 1260 fails because the difference is 30.
      const int TestOffset = 1230;
      const int Tolerance = 20;

      if (!_definition.Commands.ContainsKey(commandKey))
      {
         Log($"[TEŞHİS] {name}: '{commandKey}' komutu tanımlı değil — atlandı");
         _tests.Add(DiagTestResult.Skip(name, commandKey + " tanımı yok"));
         return;
      }

      // The original value is captured from cached state before any write, so the finally blocks
      // can write it back afterwards.
      int original = getValue();

      // With no read command the device's value cannot be checked, so a successful write is
      // reported through AddWriteOnlyResult rather than as a Pass.
      if (!CanReadBack(readKey))
      {
         var sw = Stopwatch.StartNew();
         try
         {
            CommandResult res = await setValue(TestOffset, ct);
            sw.Stop();

            if (!res.Success)
            {
               Log($"[TEŞHİS] {name}: {commandKey} [{TestOffset}] yanıtsız: code={res.ErrorCode}: {res.ErrorMessage}");
               _tests.Add(DiagTestResult.Fail(name, commandKey + ": " + res.ErrorCode, sw.Elapsed));
               return;
            }

            AddWriteOnlyResult(name, $"{commandKey} [{TestOffset}] yazıldı, {readKey} okunamıyor — doğrulanmadı", sw.Elapsed);
         }
         catch (OperationCanceledException)
         {
            // Cancellation is rethrown so the whole battery stops instead of recording a failure,
            // and the finally block below still restores the original value.
            throw;
         }
         catch (Exception ex)
         {
            Log($"[TEŞHİS] {name} hata: {ex.GetType().Name}: {ex.Message}");
            _tests.Add(DiagTestResult.Fail(name, "Hata: " + ex.Message, sw.Elapsed));
         }
         finally
         {
            // The restore uses CancellationToken.None so it still runs after ct is cancelled. Its
            // own errors are only logged, so they do not replace the recorded test outcome.
            try { await setValue(original, CancellationToken.None); } catch (Exception ex) { Log("[TEŞHİS] " + name + " geri yükleme hata: " + ex.Message); }
         }
         return;
      }

      var swAll = Stopwatch.StartNew();
      var errors = new List<string>();
      // anySent is set before the first setValue call, so the finally block knows a write may have
      // reached the device even if that call threw.
      bool anySent = false;
      try
      {
         foreach (int value in new[] { TestOffset, -TestOffset })
         {
            // This check runs before each write, so a cancellation arriving after +1230 stops the
            // loop before -1230 is sent.
            ct.ThrowIfCancellationRequested();

            anySent = true;
            CommandResult res = await setValue(value, ct);
            if (!res.Success)
            {
               Log($"[TEŞHİS]   {commandKey} [{value}] yanıtsız: code={res.ErrorCode}: {res.ErrorMessage}");
               errors.Add($"[{value}] {res.ErrorCode}");
               // A rejected write is recorded and the loop moves on to the other sign, so one run
               // can collect up to two errors.
               continue;
            }

            // ReadBackAsync refreshes the cached state through refreshKey. Only ReadFailed counts
            // as an error; any other result means getValue is taken to reflect the device.
            if (await ReadBackAsync(refreshKey, null, ct) == ReadBackResult.ReadFailed)
            {
               Log($"[TEŞHİS]   {commandKey} [{value}] yazıldı ama geri okuma yanıt vermedi");
               errors.Add($"[{value}] okunamadı");
            }
            else
            {
               int actual = getValue();
               if (Math.Abs(actual - value) <= Tolerance)
               {
                  Log($"[TEŞHİS] ✓ {commandKey} [{value}] okunan={actual} (tolerans ±{Tolerance} Hz)");
               }
               else
               {
                  Log($"[TEŞHİS]   {commandKey} [{value}] beklenen={value}, gelen={actual} (tolerans ±{Tolerance} Hz) FAIL");
                  errors.Add($"beklenen {value}, gelen {actual}");
               }
            }
         }

         swAll.Stop();
         // The test passes only when both signs were accepted, read back and found within
         // tolerance. Otherwise the collected errors, joined with "; ", become the failure detail.
         if (errors.Count == 0)
         {
            Log($"[TEŞHİS] ✓ {name}: ±{TestOffset} yazıldı ve doğrulandı (tolerans {Tolerance} Hz, {swAll.ElapsedMilliseconds} ms)");
            _tests.Add(DiagTestResult.Pass(name, $"±{TestOffset} Hz doğrulandı", swAll.Elapsed));
         }
         else
         {
            Log("[TEŞHİS] " + name + ": " + string.Join("; ", errors));
            _tests.Add(DiagTestResult.Fail(name, string.Join("; ", errors), swAll.Elapsed));
         }
      }
      catch (OperationCanceledException)
      {
         throw;
      }
      catch (Exception ex)
      {
         Log($"[TEŞHİS] {name} hata: {ex.GetType().Name}: {ex.Message}");
         _tests.Add(DiagTestResult.Fail(name, "Hata: " + ex.Message, swAll.Elapsed));
      }
      finally
      {
         // Restore whenever a value was written or the current value differs, since getValue reads
         // cached state, which is stale after a failed read-back.
         if (anySent || getValue() != original)
         {
            try { await setValue(original, CancellationToken.None); } catch (Exception ex) { Log("[TEŞHİS] " + name + " geri yükleme hata: " + ex.Message); }
         }
      }
   }

   /// <summary>
   /// RIT temizleme testi. Geri okuma varsa offset'in sıfırlandığı ±20 toleransla doğrulanır
   /// ve orijinal RIT offset'i geri yüklenir.
   /// </summary>
   private async Task RunRitClearTestAsync(CancellationToken ct)
   {
      const string RitClearKey = "rit_clear";
      const int Tolerance = 20;

      if (!_definition.Commands.ContainsKey(RitClearKey))
      {
         Log("[TEŞHİS] RIT temizleme: cihaz tanımında açıkça yok — TEST EDİLMİYOR");
         _tests.Add(DiagTestResult.Skip(RitClearKey, "Cihaz tanımında destek yok"));
         return;
      }

      // The RIT offset is captured from cached state before clearing, so the finally block can
      // decide whether anything needs to be written back.
      int origRit = _device.CurrentState.Rit.Offset;

      // Without "rit_read" only the device's acceptance of the clear command is judged.
      if (!CanReadBack("rit_read"))
      {
         var sw = Stopwatch.StartNew();
         try
         {
            CommandResult res = await _device.ClearRitAsync(ct);
            sw.Stop();

            if (!res.Success)
            {
               Log($"[TEŞHİS] {RitClearKey}: RIT temizleme yanıtsız: code={res.ErrorCode}: {res.ErrorMessage}");
               _tests.Add(DiagTestResult.Fail(RitClearKey, "Yanıt vermedi: " + res.ErrorCode, sw.Elapsed));
               return;
            }

            AddWriteOnlyResult(RitClearKey, "RIT temizleme gönderildi — geri okuma yok, doğrulanmadı", sw.Elapsed);
         }
         catch (OperationCanceledException)
         {
            throw;
         }
         catch (Exception ex)
         {
            Log($"[TEŞHİS] {RitClearKey} hata: {ex.GetType().Name}: {ex.Message}");
            _tests.Add(DiagTestResult.Fail(RitClearKey, "Hata: " + ex.Message, sw.Elapsed));
         }
         return;
      }

      var swAll = Stopwatch.StartNew();
      try
      {
         CommandResult res = await _device.ClearRitAsync(ct);
         if (!res.Success)
         {
            Log($"[TEŞHİS] {RitClearKey}: RIT temizleme yanıtsız: code={res.ErrorCode}: {res.ErrorMessage}");
            _tests.Add(DiagTestResult.Fail(RitClearKey, "Yanıt vermedi: " + res.ErrorCode, swAll.Elapsed));
            return;
         }

         // The refresh uses the "rit" key. If that read fails, the cached offset cannot be
         // trusted, so the test fails before any comparison is made.
         if (await ReadBackAsync("rit", null, ct) == ReadBackResult.ReadFailed)
         {
            Log("[TEŞHİS] RIT temizlendi ama geri okuma yanıt vermedi");
            _tests.Add(DiagTestResult.Fail(RitClearKey, "RIT okunamadı", swAll.Elapsed));
            return;
         }

         int offset = _device.CurrentState.Rit.Offset;
         swAll.Stop();
         // Math.Abs lets residual offsets of either sign count as cleared. For example, -15 and 15
         // both pass, while 25 fails.
         if (Math.Abs(offset) <= Tolerance)
         {
            Log($"[TEŞHİS] ✓ {RitClearKey}: RIT sıfırlandı, offset={offset} ({swAll.ElapsedMilliseconds} ms)");
            _tests.Add(DiagTestResult.Pass(RitClearKey, $"RIT sıfırlandı, offset={offset}", swAll.Elapsed));
         }
         else
         {
            Log($"[TEŞHİS] {RitClearKey}: RIT sıfırlanmadı, offset={offset}");
            _tests.Add(DiagTestResult.Fail(RitClearKey, $"RIT sıfırlanmadı: {offset}", swAll.Elapsed));
         }
      }
      catch (OperationCanceledException)
      {
         throw;
      }
      catch (Exception ex)
      {
         Log($"[TEŞHİS] {RitClearKey} hata: {ex.GetType().Name}: {ex.Message}");
         _tests.Add(DiagTestResult.Fail(RitClearKey, "Hata: " + ex.Message, swAll.Elapsed));
      }
      finally
      {
         // The offset is written back only when it was nonzero, because a successful clear already
         // leaves zero. The write needs "rit_set" in the definition; without it, the lost offset
         // is only logged.
         if (origRit != 0 && _definition.Commands.ContainsKey("rit_set"))
         {
            try { await _device.SetRitOffsetAsync(origRit, CancellationToken.None); } catch (Exception ex) { Log("[TEŞHİS] RIT geri yükleme hata: " + ex.Message); }
         }
         else if (origRit != 0)
         {
            Log($"[TEŞHİS] {RitClearKey}: orijinal RIT offset'i ({origRit} Hz) geri yüklenemedi — cihaz tanımında yazma komutu yok");
         }
      }
   }
}
