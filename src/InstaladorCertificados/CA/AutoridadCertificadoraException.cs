using System;

namespace InstaladorCertificados.CA
{
    /// <summary>
    /// Rechazo de la autoridad certificadora o fallo al crear o instalar el certificado.
    /// </summary>
    public class AutoridadCertificadoraException : Exception
    {
        public AutoridadCertificadoraException(string message) : base(message)
        {
        }
    }
}
