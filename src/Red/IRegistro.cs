/*
 * Contract for receivers that take one event string per call.
 */
namespace zensaLix.Comun.Red;

public interface IRegistro
{
    void Escribir(string evento);
}
