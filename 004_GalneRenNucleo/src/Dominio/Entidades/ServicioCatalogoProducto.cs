/*
 * Describes one electronic-service product that a business sells, with its face amount and
 * provider cost kept as integer centavos and peso values computed from them through
 * ManejadorMonedaGalneRen. Only Activo raises PropertyChanged, and only when its value really
 * changes, so a bound view refreshes for that flag but not for edits to any other property.
 */
using System;
using System.ComponentModel;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class ServicioCatalogoProducto : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" format, 32 hex digits without hyphens.
        /// </summary>
        public string ProductoId { get; set; } = Guid.NewGuid().ToString("N");

        public string NegocioId { get; set; } = string.Empty;
        public TipoServicioElectronico TipoServicio { get; set; } = TipoServicioElectronico.RecargaMovil;
        public ModalidadRecargaMovil? ModalidadRecarga { get; set; }
        public string Operador { get; set; } = string.Empty;
        public string SkuProveedor { get; set; } = string.Empty;
        public string NombreMostrar { get; set; } = string.Empty;

        // 🔥 Almacenamiento Interno Seguro (Centavos)
        public int MontoCentavos { get; set; }
        /// <summary>
        /// Read-only and recomputed on each read, so it follows MontoCentavos, though no change
        /// notification is raised for it.
        /// </summary>
        public decimal MontoPesos => ManejadorMonedaGalneRen.ACantidadPesos(MontoCentavos);

        public int CostoProveedorCentavos { get; set; }
        public decimal CostoProveedorPesos => ManejadorMonedaGalneRen.ACantidadPesos(CostoProveedorCentavos);

        // 🔥 Campos vivos de la GUI / Caché
        private bool _activo = true;
        public bool Activo
        {
            get => _activo;
            set
            {
                // The equality check suppresses a notification when the same value is assigned
                // again.
                if (_activo != value)
                {
                    _activo = value;
                    OnPropertyChanged(nameof(Activo));
                }
            }
        }

        public int Orden { get; set; }
        public DateTime ActualizadoEn { get; set; } = DateTime.UtcNow;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
