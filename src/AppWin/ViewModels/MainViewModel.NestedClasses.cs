/*
 * Nested helper classes of MainViewModel that carry state for predicates and dialog event
 * handlers, so the view model can pass their methods as filters or handlers. Callers fill the
 * public fields first; the fields marked null! must be set before any method runs. TableNameFilter
 * and the two category matchers test tables and categories against stored ids. PaymentMethodPicker
 * builds clickable cards and keeps one selected method. TransferProofDialogState runs the receipt
 * dialog in one of two modes: collecting a receipt before payment, or replacing and deleting the
 * receipt already on the order being edited.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppWin.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;

namespace AppWin.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Predicates for table lists; IsTableActive is an outer member reached without an
        /// instance, so it must be static.
        /// </summary>
        private sealed class TableNameFilter
        {
            public bool allowSelected;
            public int? currentTableId;
            public HashSet<int> activeTableIds = null!;
            public int desiredId;

            /// <summary>
            /// currentTableId is read only when allowSelected is true, so it may be null otherwise.
            /// The current table stays listed even when it is not active.
            /// </summary>
            internal bool IsListedAsActive(Table t) =>
                IsTableActive(t) || (allowSelected && t.table_id == currentTableId!.Value);

            /// <summary>
            /// activeTableIds must be set before this runs. Example: activeTableIds {3, 5},
            /// currentTableId 5, allowSelected true: table 5 is still listed as free, table 3 is
            /// not.
            /// </summary>
            internal bool IsListedAsFree(Table t) =>
                !activeTableIds.Contains(t.table_id) || (allowSelected && t.table_id == currentTableId!.Value);

            /// <summary>
            /// Throws InvalidOperationException when currentTableId is null, so callers must set it
            /// first.
            /// </summary>
            internal bool IsCurrentTable(Table t) => t.table_id == currentTableId!.Value;

            internal bool IsCurrentTableForAllNames(Table t) => t.table_id == currentTableId!.Value;

            /// <summary>
            /// desiredId is 0 unless the caller sets it.
            /// </summary>
            internal bool IsDesiredTable(Table t) => t.table_id == desiredId;
        }

        /// <summary>
        /// Holds the selected method and the cards that show it. The confirm and cancel handlers
        /// close the modal dialog by setting its DialogResult.
        /// </summary>
        private sealed class PaymentMethodPicker
        {
            public List<Border> cardBorders = new();
            public string? selectedMethod;
            public Window dialog = null!;

            /// <summary>
            /// Tags are method strings and object.Equals compares them by value. While
            /// selectedMethod is null no card is highlighted. Each pass assigns new brushes.
            /// </summary>
            internal void RefreshCardStyles()
            {
                foreach (var border in cardBorders)
                {
                    bool isSelected = object.Equals(border.Tag, selectedMethod);
                    border.BorderBrush = isSelected
                        ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
                        : new SolidColorBrush(Color.FromRgb(203, 213, 225));
                    border.Background = isSelected
                        ? new SolidColorBrush(Color.FromRgb(240, 253, 244))
                        : Brushes.White;
                }
            }

            /// <summary>
            /// The Tag holds the method key, which RefreshCardStyles compares against. A new card
            /// has no border brush until RefreshCardStyles runs, so callers should refresh after
            /// building the cards.
            /// </summary>
            internal Border CreateCard((string Method, string Label) choice)
            {
                var title = new TextBlock
                {
                    Text = choice.Label,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
                };

                var subtitle = new TextBlock
                {
                    Text = choice.Method switch
                    {
                        "cash" => "Thanh toán trực tiếp",
                        "bank_transfer" => "Quét mã / chuyển khoản",
                        "card" => "Thẻ ngân hàng",
                        _ => "Phương thức khác"
                    },
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
                };

                var card = new Border
                {
                    Tag = choice.Method,
                    CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(1.5),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Child = new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { title, subtitle }
                    }
                };

                // The closure captures this card's method, so a click selects it and restyles
                // every card.
                card.MouseLeftButtonUp += (_, _) =>
                {
                    selectedMethod = choice.Method;
                    RefreshCardStyles();
                };
                // Registering the card here puts it in every later restyle.
                cardBorders.Add(card);
                return card;
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog
                // returns false.
                dialog.DialogResult = false;
            }

            internal void OnConfirmClick(object sender, RoutedEventArgs e)
            {
                dialog.DialogResult = true;
            }
        }

        /// <summary>
        /// pendingFilePath holds a local image that is not uploaded yet. When forPayment is true,
        /// the outcome is left in dialogResult for the caller. Otherwise the handlers change the
        /// owner's EditingOrder and the server directly.
        /// </summary>
        private sealed class TransferProofDialogState
        {
            public MainViewModel owner = null!;
            public Image previewImage = null!;
            public TextBlock emptyText = null!;
            public Button clearButton = null!;
            public Button chooseFileButton = null!;
            public bool forPayment;
            public Button actionButton = null!;
            public Window dialog = null!;
            public string? pendingFilePath;
            /// <summary>
            /// ChooseFile sets this so the first mouse-up on the preview after a file is picked is
            /// ignored instead of opening the viewer.
            /// </summary>
            public bool suppressNextPreviewClick;
            public TransferProofDialogResult? dialogResult;

            /// <summary>
            /// Passes the snapshot's view_url and file_name, or null where missing. A null or empty
            /// byte array gives no image; so does a failed download or bytes that are no image,
            /// after an error toast.
            /// </summary>
            internal async Task<BitmapImage?> LoadUploadedProofAsync()
            {
                try
                {
                    var bytes = await owner._api.GetTransferProofBytesAsync(
                        owner.EditingOrder?.snapshot?.transfer_proof?.view_url,
                        owner.EditingOrder?.snapshot?.transfer_proof?.file_name);
                    return bytes == null || bytes.Length == 0 ? null : LoadBitmapFromBytes(bytes);
                }
                catch (Exception ex)
                {
                    owner.ShowToast("Không thể tải ảnh chuyển khoản: " + ex.Message, true);
                    return null;
                }
            }

            /// <summary>
            /// Sets every control from three inputs. A null source shows the empty text and hides
            /// the clear button. In payment mode the action button is always enabled and reads
            /// confirm with a pending file or skip without one. In edit mode it reads replace and
            /// is enabled only when a file is pending.
            /// </summary>
            internal void UpdatePreview(BitmapImage? source, bool hasUploadedProof, bool hasPendingFile)
            {
                previewImage.Source = source;
                emptyText.Visibility = source == null ? Visibility.Visible : Visibility.Collapsed;
                clearButton.Visibility = source == null ? Visibility.Collapsed : Visibility.Visible;
                chooseFileButton.Visibility = Visibility.Visible;
                chooseFileButton.Content = hasUploadedProof || hasPendingFile ? "Chọn lại ảnh" : "Chọn ảnh";
                if (forPayment)
                {
                    actionButton.Content = hasPendingFile ? "Xác nhận" : "Bỏ qua";
                    actionButton.IsEnabled = true;
                    return;
                }

                actionButton.Content = "Thay thế";
                actionButton.IsEnabled = hasPendingFile;
            }

            /// <summary>
            /// ShowDialog blocks until the viewer closes. The image scales to fit, and the scroll
            /// bars appear only if it overflows.
            /// </summary>
            internal void ShowFullImage(BitmapImage source)
            {
                var viewer = new Window
                {
                    Title = "Xem ảnh chuyển khoản",
                    Width = 960,
                    Height = 720,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = dialog,
                    Background = Brushes.Black,
                    WindowStyle = WindowStyle.ToolWindow,
                    Content = new Grid
                    {
                        Children =
                        {
                            new ScrollViewer
                            {
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                Content = new Image
                                {
                                    Source = source,
                                    Stretch = Stretch.Uniform,
                                    Margin = new Thickness(20)
                                }
                            }
                        }
                    }
                };
                viewer.ShowDialog();
            }

            /// <summary>
            /// If the picker is cancelled, the preview and pending file stay as they were.
            /// </summary>
            internal void ChooseFile()
            {
                var picker = new OpenFileDialog
                {
                    Filter = "Ảnh (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
                    Multiselect = false
                };
                if (picker.ShowDialog() != true)
                    return;

                pendingFilePath = picker.FileName;
                suppressNextPreviewClick = true;
                // In payment mode an existing order receipt is never counted, so the button label
                // depends only on the new file.
                UpdatePreview(LoadBitmapFromFile(picker.FileName), owner.HasOrderTransferProof && !forPayment, true);
            }

            /// <summary>
            /// Does nothing without an uploaded receipt or an edited order, or when the user does
            /// not answer Yes.
            /// </summary>
            internal async Task DeleteUploadedProofAsync()
            {
                if (!owner.HasOrderTransferProof || owner.EditingOrder == null)
                    return;

                if (MessageBox.Show("Bạn có chắc muốn xóa ảnh chuyển khoản hiện tại?", "Xóa ảnh chuyển khoản", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                try
                {
                    await owner._api.DeleteOrderTransferProofAsync(owner.EditingOrder.order_id, owner.EditingOrder.branch_id);
                    // The snapshot is created if missing so the receipt can be cleared. Raising
                    // both names refreshes bindings that depend on it.
                    owner.EditingOrder.snapshot ??= new OrderSnapshot();
                    owner.EditingOrder.snapshot.transfer_proof = null;
                    owner.OnPropertyChanged(nameof(HasOrderTransferProof));
                    owner.OnPropertyChanged(nameof(OrderTransferProofActionLabel));
                    UpdatePreview(null, false, false);
                    owner.ShowToast("Đã xóa ảnh chuyển khoản", false);
                }
                catch (Exception ex)
                {
                    // On failure the local snapshot and preview are left unchanged.
                    owner.ShowToast("Không thể xóa ảnh chuyển khoản: " + ex.Message, true);
                }
            }

            /// <summary>
            /// One button does two jobs. If a file is pending, it drops that file and shows the
            /// uploaded receipt again, or nothing. Only when nothing is pending does it delete the
            /// uploaded receipt, and only in edit mode. In payment mode with nothing pending it
            /// does nothing.
            /// </summary>
            internal async void OnClearClick(object sender, RoutedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(pendingFilePath))
                {
                    pendingFilePath = null;
                    var uploadedPreview = !forPayment && owner.HasOrderTransferProof
                        ? await LoadUploadedProofAsync()
                        : null;
                    UpdatePreview(uploadedPreview, !forPayment && owner.HasOrderTransferProof, false);
                    return;
                }

                if (!forPayment && owner.HasOrderTransferProof)
                    await DeleteUploadedProofAsync();
            }

            internal void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
            {
                if (suppressNextPreviewClick)
                {
                    suppressNextPreviewClick = false;
                    return;
                }

                // Only a BitmapImage source opens the viewer; an empty preview ignores clicks.
                if (previewImage.Source is BitmapImage source)
                    ShowFullImage(source);
            }

            internal void OnChooseFileClick(object sender, RoutedEventArgs e)
            {
                ChooseFile();
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                // Cancelled lets the caller tell an explicit cancel apart from the confirm path.
                dialogResult = new TransferProofDialogResult { Cancelled = true };
                dialog.DialogResult = false;
                dialog.Close();
            }

            internal async void OnActionClick(object sender, RoutedEventArgs e)
            {
                if (forPayment)
                {
                    // Paying without a receipt needs a second Yes. The result then carries
                    // RequireConfirm true and no payload.
                    if (string.IsNullOrWhiteSpace(pendingFilePath))
                    {
                        if (MessageBox.Show("Bạn chưa chọn ảnh chuyển khoản. Vẫn tiếp tục thanh toán?", "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            return;

                        dialogResult = new TransferProofDialogResult
                        {
                            Cancelled = false,
                            RequireConfirm = true,
                            Payload = null
                        };
                        dialog.DialogResult = true;
                        dialog.Close();
                        return;
                    }

                    try
                    {
                        // Upload comes first, and the payload is built from the server's reply. A
                        // missing uploaded_at falls back to local time, written with the
                        // round-trip "o" format.
                        var uploaded = await owner._api.UploadTransferProofAsync(pendingFilePath, owner.EditingOrder?.branch_id);
                        dialogResult = new TransferProofDialogResult
                        {
                            Cancelled = false,
                            RequireConfirm = false,
                            Payload = new OrderTransferProofPayload
                            {
                                fileId = uploaded.file_id,
                                fileName = uploaded.file_name,
                                uploadedAt = (uploaded.uploaded_at ?? DateTime.Now).ToString("o")
                            }
                        };
                        dialog.DialogResult = true;
                        dialog.Close();
                    }
                    catch (Exception ex)
                    {
                        owner.ShowToast("Không thể thanh toán chuyển khoản: " + ex.Message, true);
                    }
                    return;
                }

                // Edit mode needs both a pending file and an order being edited.
                if (string.IsNullOrWhiteSpace(pendingFilePath) || owner.EditingOrder == null)
                    return;

                if (MessageBox.Show("Xác nhận thay thế ảnh chuyển khoản?", "Thay thế ảnh", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                try
                {
                    // The file is uploaded first, and then its id is attached to the order in a
                    // second call.
                    var uploaded = await owner._api.UploadTransferProofAsync(pendingFilePath, owner.EditingOrder?.branch_id);
                    await owner._api.UpdateOrderTransferProofAsync(
                        owner.EditingOrder!.order_id,
                        new OrderTransferProofPayload
                        {
                            fileId = uploaded.file_id,
                            fileName = uploaded.file_name,
                            uploadedAt = (uploaded.uploaded_at ?? DateTime.Now).ToString("o")
                        },
                        owner.EditingOrder.branch_id);

                    // Mirrors the server change in the local snapshot, which now records a
                    // bank_transfer payment. It then raises each dependent property name so the
                    // bindings refresh.
                    owner.EditingOrder.snapshot ??= new OrderSnapshot();
                    owner.EditingOrder.snapshot.payment_method = "bank_transfer";
                    owner.EditingOrder.snapshot.transfer_proof = uploaded;
                    owner.OnPropertyChanged(nameof(ShowOrderPaymentMethod));
                    owner.OnPropertyChanged(nameof(OrderPaymentMethodLabel));
                    owner.OnPropertyChanged(nameof(CanManageOrderTransferProof));
                    owner.OnPropertyChanged(nameof(HasOrderTransferProof));
                    owner.OnPropertyChanged(nameof(OrderTransferProofActionLabel));
                    owner.ShowToast("Đã cập nhật ảnh chuyển khoản", false);
                    // After a successful replace, the dialog and the order form both close.
                    // EditingOrder is cleared, and the first page of orders reloads from the
                    // server.
                    dialog.DialogResult = true;
                    dialog.Close();
                    owner.CloseOrderCreate();
                    owner.EditingOrder = null;
                    await owner.LoadOrdersFirstPageAsync();
                }
                catch (Exception ex)
                {
                    // A failure in either call leaves the local snapshot and the dialog as they
                    // were.
                    owner.ShowToast("Không thể lưu ảnh chuyển khoản: " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// payload must be set before Matches runs; a category matches when its id equals the
        /// product's category_id.
        /// </summary>
        private sealed class ProductCategoryMatcher
        {
            public Product payload = null!;

            internal bool Matches(Category c) => c.category_id == payload.category_id;
        }

        private sealed class ProductFormCategoryMatcher
        {
            public Product? product;
            public MainViewModel owner = null!;

            /// <summary>
            /// The product's category wins. Without a product, the form's selected id is used, and
            /// null becomes 0. Example: product null and ProductFormCategoryId null matches only
            /// category_id 0.
            /// </summary>
            internal bool Matches(Category c) =>
                c.category_id == (product?.category_id ?? owner.ProductFormCategoryId.GetValueOrDefault());
        }
    }
}
