/*
 * Declares two internal enumerations, certificate type and certificate destination, each including
 * a None member.
 */
namespace InstaladorCertificados.CA
{
    internal enum TipoCertificado
    {
        Electronico,
        Digital,
        Avanzada,
        Simple,
        None,
        Completo
    }

    internal enum DestinoCertificado
    {
        Windows,
        Token,
        None
    }
}
