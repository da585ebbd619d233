// Stand-in for the certification authority's installation service (the CA), which these machines
// can't reach. It knows the requests in solicitudes.txt, answers their certificate type and signs
// their PKCS#10 with a CA key and self-signed certificate made at start.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var solicitudes = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "solicitudes.txt"))
    .Where(l => l.Length > 0 && !l.StartsWith('#'))
    .Select(l => l.Split(';'))
    .ToDictionary(c => c[0], c => (Pin: c[1], Tipo: c[2], Subject: c[3]));

using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=Autoridad Certificadora de Prueba", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var caCert = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/servlet/instalacioncertificado", async (HttpRequest http) =>
{
    var form = await http.ReadFormAsync();
    if (!solicitudes.TryGetValue(form["numSolicitud"].ToString(), out var solicitud))
        return Results.Text("Número de solicitud desconocido.", statusCode: 404);
    if (solicitud.Pin != form["pin"].ToString())
        return Results.Text("PIN incorrecto.", statusCode: 403);

    if (form["accion"] == "tipo")
        return Results.Text(solicitud.Tipo);
    if (form["accion"] != "firmar")
        return Results.Text("Acción desconocida.", statusCode: 400);

    CertificateRequest request;
    try
    {
        request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(form["pkcs10"].ToString()),
            HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
    }
    catch (Exception e) when (e is CryptographicException or FormatException)
    {
        return Results.Text("Solicitud PKCS#10 inválida.", statusCode: 400);
    }

    // The holder's subject comes from the data file: the app sends an empty one.
    var emitido = new CertificateRequest(new X500DistinguishedName(solicitud.Subject), request.PublicKey,
        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var certificado = emitido.Create(caCert, DateTimeOffset.UtcNow.AddMinutes(-5),
        DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
    // A certificates-only PKCS#7 with the holder's certificate and the CA's.
    var cadena = new X509Certificate2Collection { certificado, caCert };
    return Results.Bytes(cadena.Export(X509ContentType.Pkcs7), "application/pkcs7-mime");
});

app.Run();
