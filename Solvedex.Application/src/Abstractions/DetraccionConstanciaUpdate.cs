/*
 * Immutable record holding the keys that locate one document, plus a constancia number and date;
 * Tl is "C" unless given.
 */
using System;

namespace Solvedex.Application.Abstractions;

public sealed record DetraccionConstanciaUpdate(
    string Mes,
    string Origen,
    string Voucher,
    string Rut,
    string Doc,
    string Numero,
    string Constancia,
    DateTime Fecha,
    string Tl = "C");
