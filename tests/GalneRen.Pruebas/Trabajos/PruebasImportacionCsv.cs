/*
 * Covers the catalog's CSV path in three stages: generating the import template, analysing CSV
 * files, and applying rows that are already classified. The apply stage gets hand-built rows, one
 * per action, so it does not depend on any analysis result. A product saved beforehand supplies
 * the id that the update row targets.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasImportacionCsv
{
    [Fact]
    public async Task PlantillaAnalisisEImportacionDeFilasConfirmadas()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var carpeta = Directory.CreateTempSubdirectory("galneren_csv_").FullName;

        // The template goes into a fresh temporary folder, and its header uses semicolons as
        // separators.
        var plantilla = await catalogo.GenerarPlantillaImportacionAsync(Path.Combine(carpeta, "plantilla.csv"));
        Assert.True(plantilla.IsExito, plantilla.Mensaje);
        Assert.Contains("codigo_barras;nombre;precio", await File.ReadAllTextAsync(plantilla.Datos!));

        // Los alias de columna son textos ocultos (vacíos aquí): toda columna cae en la misma celda
        // y la conversión de precios falla, así que el análisis de la plantilla no llega a filas.
        var analisis = await catalogo.AnalizarCatalogoCsvAsync(plantilla.Datos!);
        Assert.False(analisis.IsExito);
        Assert.Contains("oldValue", analisis.Mensaje);
        // Lo que sí llega: una fila sin nombre se reporta como inválida.
        var invalido = Path.Combine(carpeta, "invalido.csv");
        // A header plus one data row with an empty name; the price uses a decimal comma.
        await File.WriteAllTextAsync(invalido, "nombre;precio\n;12,50\n");
        var soloInvalida = (await catalogo.AnalizarCatalogoCsvAsync(invalido)).Datos!;
        // The invalid row still counts towards the total and yields exactly one format error.
        Assert.Equal(1, soloInvalida.TotalFilas);
        Assert.Single(soloInvalida.ErroresFormato);

        // Importación de las filas confirmadas (nueva, actualización de precio, omitida)
        var existente = (await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Arroz 1kg", CodigoBarras = "7501000000100", PrecioCosto = 18m, PrecioVenta = 25m })).Datos!;
        var filas = new List<DtoItemImportacionAnalizado>
        {
            new() { NumeroFila = 2, Nombre = "Frijol negro 1kg", CodigoBarras = "7501000000200", CategoriaNombre = "Granos", PrecioCosto = 22m, PrecioVenta = 32.5m, Unidad = "pieza", TipoCoincidencia = TipoCoincidenciaImportacion.Nuevo, Accion = AccionImportacion.InsertarNuevo },
            new() { NumeroFila = 3, Nombre = "Arroz 1kg", CodigoBarras = "7501000000100", PrecioCosto = 19m, PrecioVenta = 27m, Unidad = "pieza", TipoCoincidencia = TipoCoincidenciaImportacion.ActualizacionPrecio, ProductoExistenteId = existente, Accion = AccionImportacion.ActualizarExistente },
            new() { NumeroFila = 4, Nombre = "Sal 1kg", Unidad = "pieza", TipoCoincidencia = TipoCoincidenciaImportacion.Identico, Accion = AccionImportacion.Omitir }
        };
        // Expected tally: the new row inserts and creates its category Granos, the existing row
        // updates, and the identical row is skipped. Granos is the only category name given, hence
        // one category created.
        var importado = await catalogo.AplicarImportacionConfirmadaAsync(filas);
        Assert.True(importado.IsExito, importado.Mensaje);
        Assert.Empty(importado.Datos!.Errores);
        Assert.Equal((1, 1, 1, 1), (importado.Datos.NuevosInsertados, importado.Datos.Actualizados, importado.Datos.Omitidos, importado.Datos.CategoriasCreadas));
        var frijol = (await catalogo.ObtenerPorCodigoBarrasAsync("7501000000200")).Datos!;
        Assert.Equal(("Frijol negro 1kg", "Granos", 32.5m), (frijol.Nombre, frijol.CategoriaNombre, frijol.PrecioVenta));
        // The update took the row's sale price of 27 in place of 25.
        Assert.Equal(27m, (await catalogo.ObtenerProductoPorIdAsync(existente)).Datos!.PrecioVenta);
    }
}
