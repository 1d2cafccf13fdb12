namespace zensaLix.Comun.Seguridad;

/// <summary>
/// Anti fuerza bruta: ventana deslizante de fallos + bloqueo temporal por clave.
/// </summary>
public sealed class LimitadorIntentos
{
    private readonly TimeSpan _ventana;
    private readonly TimeSpan _bloqueo;
    private readonly Func<DateTimeOffset> _reloj;
    /// <summary>
    /// Per-key state holds recent failure times and, once blocked, the instant the block ends.
    /// Every access goes through _lock.
    /// </summary>
    private readonly Dictionary<string, (List<DateTimeOffset> Fallos, DateTimeOffset? BloqueadoHasta)> _estado = new();
    private readonly object _lock = new();
    private int _maxFallos;

    // Umbral del diccionario: al alcanzarlo se purgan las entradas ya caducadas.
    private const int MaxClaves = 10_000;

    /// <param name="maxFallos">Fallos dentro de la ventana antes de bloquear.</param>
    /// <param name="ventana">Ventana deslizante de los fallos.</param>
    /// <param name="bloqueo">Duración del bloqueo tras alcanzar maxFallos.</param>
    /// <param name="reloj">Reloj inyectable para los tests (defecto: UtcNow).</param>
    public LimitadorIntentos(
        int maxFallos = 5,
        TimeSpan? ventana = null,
        TimeSpan? bloqueo = null,
        Func<DateTimeOffset>? reloj = null)
    {
        _maxFallos = maxFallos;
        _ventana = ventana ?? TimeSpan.FromMinutes(15);
        _bloqueo = bloqueo ?? TimeSpan.FromMinutes(15);
        _reloj = reloj ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Devuelve true y el plazo restante si la clave está bloqueada ahora.</summary>
    public bool EstaBloqueado(string clave, out TimeSpan falta)
    {
        lock (_lock)
        {
            falta = TimeSpan.Zero;
            if (!_estado.TryGetValue(clave, out var st) || st.BloqueadoHasta is not { } hasta)
            {
                return false;
            }
            DateTimeOffset ahora = _reloj();
            // An expired block removes the whole entry, so the key starts again with no failures
            // counted.
            if (hasta <= ahora)
            {
                _estado.Remove(clave);
                return false;
            }
            falta = hasta - ahora;
            return true;
        }
    }

    /// <summary>Anota un fallo; al alcanzar el máximo dentro de la ventana, bloquea.</summary>
    public void RegistrarFallo(string clave)
    {
        lock (_lock)
        {
            DateTimeOffset ahora = _reloj();

            // Purging runs only when a failure is recorded, and it may free nothing if every entry
            // is still live.
            if (_estado.Count >= MaxClaves)
            {
                Purgar(ahora);
            }
            if (!_estado.TryGetValue(clave, out var st))
            {
                st = (new List<DateTimeOffset>(), null);
            }
            // Failures older than the window are dropped first. Example with defaults: 5 failures
            // within 15 minutes set a 15-minute block.
            st.Fallos.RemoveAll(f => ahora - f > _ventana);
            st.Fallos.Add(ahora);
            if (st.Fallos.Count >= _maxFallos)
            {
                // Further failures inside the window keep the count at or above the maximum, so
                // each one pushes the block end forward from that failure.
                st = (st.Fallos, ahora + _bloqueo);
            }
            // The tuple is a value copy, so it must be written back for a new block time to stick.
            _estado[clave] = st;
        }
    }

    /// <summary>Un acceso correcto perdona los fallos acumulados de la clave.</summary>
    public void RegistrarExito(string clave)
    {
        lock (_lock) { _estado.Remove(clave); }
    }

    // Saneado del diccionario al llegar a MaxClaves: descarta bloqueos vencidos
    // y entradas cuyos fallos han salido todos de la ventana.
    private void Purgar(DateTimeOffset ahora)
    {
        foreach (var clave in _estado
            .Where(kv => kv.Value.BloqueadoHasta is DateTimeOffset hasta
                ? hasta <= ahora
                : kv.Value.Fallos.All(f => ahora - f > _ventana))
            .Select(kv => kv.Key)
            .ToList())
        {
            _estado.Remove(clave);
        }
    }
}
