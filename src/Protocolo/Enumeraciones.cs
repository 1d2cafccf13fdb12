/*
 * Enumerations for a message protocol (message kinds, authentication outcomes, mouse buttons,
 * input kinds and status codes), each backed by byte so every value fits in one byte.
 */
namespace zensaLix.Comun.Protocolo;

public enum TipoMensaje : byte
{
    Hola = 1,
    Desafio = 2,
    Respuesta = 3,
    Resultado = 4,
    Datos = 10,
    Cuadro = 20,
    Entrada = 30,
    Estado = 40,
    /// <summary>
    /// Values are explicit, so listing this member last still gives it 6.
    /// </summary>
    Identidad = 6,
}

public enum ResultadoAuth : byte
{
    Ok = 0,
    Incorrecta = 1,
    Bloqueado = 2,
    IdIncorrecto = 3,
    VersionNoSoportada = 4,
}

/// <summary>
/// No explicit values here, so members take 0, 1 and 2 from their order.
/// </summary>
public enum BotonMouse : byte { Izquierdo, Derecho, Medio }
public enum TipoEntrada : byte { MouseMover = 1, MouseBoton = 2, MouseRueda = 3, Tecla = 4 }

public enum CodigoEstado : byte
{
    EsperandoAutorizacion = 1,
    Autorizado = 2,
    Rechazado = 3,
    SinRespuesta = 4,
    Finalizada = 5,
    Vencida = 6,
}
