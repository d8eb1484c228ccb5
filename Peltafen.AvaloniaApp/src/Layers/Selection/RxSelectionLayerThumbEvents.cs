/*
 * Turns each event raised by a SelectionLayerThumb into an Rx observable, so callers can compose,
 * filter and dispose event streams instead of adding and removing handlers by hand. Every property
 * builds a cold sequence with Observable.Create. Nothing is attached to the thumb until Subscribe
 * is called, each subscription adds its own handler, and disposing the subscription removes
 * exactly that handler. The only shared state is the thumb reference passed to the constructor.
 * Events raised before a subscription exists are not buffered or replayed, and no sequence here
 * ever signals completion or error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Peltafen.AvaloniaApp.Layers.Selection;

/// <summary>
/// Keeps no subscription state of its own. Each read of a property returns a fresh observable, and
/// two subscribers to the same property attach two separate handlers to the same thumb event.
/// </summary>
internal class RxSelectionLayerThumbEvents
{
    /// <summary>
    /// Set once in the constructor and never replaced, so every observable from one instance
    /// watches the same thumb. There is no null check, so a null thumb only shows up when a
    /// subscription reaches the += line.
    /// </summary>
    private readonly SelectionLayerThumb _data;

    /// <summary>
    /// Only stores the reference and attaches no handler, so creating the wrapper has no effect on
    /// the thumb until something subscribes.
    /// </summary>
    public RxSelectionLayerThumbEvents(SelectionLayerThumb data)
    {
        _data = data;
    }


    /// <summary>
    /// Emits the args of every property change on the thumb, whatever the property. Subscribers
    /// pick one with a filter on e.Property, for example Where(e =&gt; e.Property == someProperty).
    /// </summary>
    public IObservable<AvaloniaPropertyChangedEventArgs> PropertyChanged
    {
        get
        {
            return Observable.Create<AvaloniaPropertyChangedEventArgs>(obs =>
            {
                // The handler is kept in a local so that the same delegate instance can be passed
                // to -= later. Removing a newly written lambda would not match the attached one
                // and would leave it in place. The sender is dropped, so only the args reach the
                // subscriber.
                EventHandler<AvaloniaPropertyChangedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                // Attaching happens inside the subscribe callback, so it runs once per Subscribe
                // call and not when the getter is read.
                _data.PropertyChanged += onNext;
                // A subscriber's Dispose triggers this action. Rx's Disposable.Create runs its
                // action only on the first Dispose, so disposing twice does not detach twice.
                // Every property below repeats this attach/detach pattern.
                return Disposable.Create(() => _data.PropertyChanged -= onNext);
            });
        }
    }


    /// <summary>
    /// Only reports attachments that happen after Subscribe. A thumb that is already in the logical
    /// tree produces nothing until it is detached and attached again.
    /// </summary>
    public IObservable<LogicalTreeAttachmentEventArgs> AttachedToLogicalTree
    {
        get
        {
            return Observable.Create<LogicalTreeAttachmentEventArgs>(obs =>
            {
                EventHandler<LogicalTreeAttachmentEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.AttachedToLogicalTree += onNext;
                return Disposable.Create(() => _data.AttachedToLogicalTree -= onNext);
            });
        }
    }


    /// <summary>
    /// Often used to end other subscriptions, as in source.TakeUntil(DetachedFromLogicalTree). This
    /// works because the sequence is cold and attaches its handler when TakeUntil subscribes to it.
    /// </summary>
    public IObservable<LogicalTreeAttachmentEventArgs> DetachedFromLogicalTree
    {
        get
        {
            return Observable.Create<LogicalTreeAttachmentEventArgs>(obs =>
            {
                EventHandler<LogicalTreeAttachmentEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.DetachedFromLogicalTree += onNext;
                return Disposable.Create(() => _data.DetachedFromLogicalTree -= onNext);
            });
        }
    }


    /// <summary>
    /// Uses the non-generic EventHandler, so each value is a plain EventArgs with no data. Read the
    /// thumb's DataContext after the signal to learn the new value.
    /// </summary>
    public IObservable<EventArgs> DataContextChanged
    {
        get
        {
            return Observable.Create<EventArgs>(obs =>
            {
                EventHandler onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.DataContextChanged += onNext;
                return Disposable.Create(() => _data.DataContextChanged -= onNext);
            });
        }
    }


    /// <summary>
    /// Also carries an empty EventArgs. If the thumb was already initialized when Subscribe runs,
    /// that past event is not replayed and the sequence may stay silent.
    /// </summary>
    public IObservable<EventArgs> Initialized
    {
        get
        {
            return Observable.Create<EventArgs>(obs =>
            {
                EventHandler onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.Initialized += onNext;
                return Disposable.Create(() => _data.Initialized -= onNext);
            });
        }
    }


    /// <summary>
    /// Values arrive synchronously on the thread that raises the event, as with every sequence
    /// here, unless the subscriber adds ObserveOn.
    /// </summary>
    public IObservable<ResourcesChangedEventArgs> ResourcesChanged
    {
        get
        {
            return Observable.Create<ResourcesChangedEventArgs>(obs =>
            {
                EventHandler<ResourcesChangedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.ResourcesChanged += onNext;
                return Disposable.Create(() => _data.ResourcesChanged -= onNext);
            });
        }
    }


    /// <summary>
    /// Signals a change of the thumb's resolved theme variant with an empty EventArgs. Query the
    /// thumb itself to get the new variant.
    /// </summary>
    public IObservable<EventArgs> ActualThemeVariantChanged
    {
        get
        {
            return Observable.Create<EventArgs>(obs =>
            {
                EventHandler onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.ActualThemeVariantChanged += onNext;
                return Disposable.Create(() => _data.ActualThemeVariantChanged -= onNext);
            });
        }
    }


    /// <summary>
    /// Visual-tree counterpart of AttachedToLogicalTree. The VisualTreeAttachmentEventArgs instance
    /// is passed through unchanged.
    /// </summary>
    public IObservable<VisualTreeAttachmentEventArgs> AttachedToVisualTree
    {
        get
        {
            return Observable.Create<VisualTreeAttachmentEventArgs>(obs =>
            {
                EventHandler<VisualTreeAttachmentEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.AttachedToVisualTree += onNext;
                return Disposable.Create(() => _data.AttachedToVisualTree -= onNext);
            });
        }
    }


    /// <summary>
    /// Detaching the thumb does not complete any sequence here. Subscriptions stay alive and fire
    /// again if the thumb is reattached, so dispose them to release the handlers.
    /// </summary>
    public IObservable<VisualTreeAttachmentEventArgs> DetachedFromVisualTree
    {
        get
        {
            return Observable.Create<VisualTreeAttachmentEventArgs>(obs =>
            {
                EventHandler<VisualTreeAttachmentEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.DetachedFromVisualTree += onNext;
                return Disposable.Create(() => _data.DetachedFromVisualTree -= onNext);
            });
        }
    }


    /// <summary>
    /// The args object is handed on as it is, so rate-limiting operators such as Sample can be
    /// added downstream without changing this class.
    /// </summary>
    public IObservable<EffectiveViewportChangedEventArgs> EffectiveViewportChanged
    {
        get
        {
            return Observable.Create<EffectiveViewportChangedEventArgs>(obs =>
            {
                EventHandler<EffectiveViewportChangedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.EffectiveViewportChanged += onNext;
                return Disposable.Create(() => _data.EffectiveViewportChanged -= onNext);
            });
        }
    }


    /// <summary>
    /// Emits an empty EventArgs for each LayoutUpdated raise. It says nothing about what was laid
    /// out, so subscribers read the thumb's Bounds afterwards if they need a size.
    /// </summary>
    public IObservable<EventArgs> LayoutUpdated
    {
        get
        {
            return Observable.Create<EventArgs>(obs =>
            {
                EventHandler onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.LayoutUpdated += onNext;
                return Disposable.Create(() => _data.LayoutUpdated -= onNext);
            });
        }
    }


    /// <summary>
    /// Each raise yields one value per live subscription. Two subscribers receive the same args
    /// instance, so a change one makes to it is visible to the other.
    /// </summary>
    public IObservable<FocusChangedEventArgs> GotFocus
    {
        get
        {
            return Observable.Create<FocusChangedEventArgs>(obs =>
            {
                EventHandler<FocusChangedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.GotFocus += onNext;
                return Disposable.Create(() => _data.GotFocus -= onNext);
            });
        }
    }


    /// <summary>
    /// OnNext runs inside the event dispatch, so a subscriber that changes these args does so
    /// before the dispatch continues. This holds only while no scheduler such as ObserveOn sits in
    /// between.
    /// </summary>
    public IObservable<FocusChangingEventArgs> GettingFocus
    {
        get
        {
            return Observable.Create<FocusChangingEventArgs>(obs =>
            {
                EventHandler<FocusChangingEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.GettingFocus += onNext;
                return Disposable.Create(() => _data.GettingFocus -= onNext);
            });
        }
    }


    /// <summary>
    /// Uses the same args type as GotFocus, which lets the two be merged into one stream without a
    /// Select.
    /// </summary>
    public IObservable<FocusChangedEventArgs> LostFocus
    {
        get
        {
            return Observable.Create<FocusChangedEventArgs>(obs =>
            {
                EventHandler<FocusChangedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.LostFocus += onNext;
                return Disposable.Create(() => _data.LostFocus -= onNext);
            });
        }
    }


    /// <summary>
    /// Focus-changing counterpart for leaving the thumb. The same synchronous-mutation rule as
    /// GettingFocus applies.
    /// </summary>
    public IObservable<FocusChangingEventArgs> LosingFocus
    {
        get
        {
            return Observable.Create<FocusChangingEventArgs>(obs =>
            {
                EventHandler<FocusChangingEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.LosingFocus += onNext;
                return Disposable.Create(() => _data.LosingFocus -= onNext);
            });
        }
    }


    /// <summary>
    /// Subscribers receive the KeyEventArgs instance that is being routed. Setting e.Handled = true
    /// inside OnNext marks the key handled for the rest of the route, again only while the
    /// subscriber runs synchronously.
    /// </summary>
    public IObservable<KeyEventArgs> KeyDown
    {
        get
        {
            return Observable.Create<KeyEventArgs>(obs =>
            {
                EventHandler<KeyEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.KeyDown += onNext;
                return Disposable.Create(() => _data.KeyDown -= onNext);
            });
        }
    }


    /// <summary>
    /// Shares KeyEventArgs with KeyDown, so the two can be merged directly and told apart by
    /// e.RoutedEvent.
    /// </summary>
    public IObservable<KeyEventArgs> KeyUp
    {
        get
        {
            return Observable.Create<KeyEventArgs>(obs =>
            {
                EventHandler<KeyEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.KeyUp += onNext;
                return Disposable.Create(() => _data.KeyUp -= onNext);
            });
        }
    }


    /// <summary>
    /// Text is passed through unchanged. This class neither splits nor checks it, so consumers deal
    /// with its length and null themselves.
    /// </summary>
    public IObservable<TextInputEventArgs> TextInput
    {
        get
        {
            return Observable.Create<TextInputEventArgs>(obs =>
            {
                EventHandler<TextInputEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.TextInput += onNext;
                return Disposable.Create(() => _data.TextInput -= onNext);
            });
        }
    }


    /// <summary>
    /// A subscriber answers the request by setting the client on the args. That only takes effect
    /// if it is done synchronously inside OnNext.
    /// </summary>
    public IObservable<TextInputMethodClientRequestedEventArgs> TextInputMethodClientRequested
    {
        get
        {
            return Observable.Create<TextInputMethodClientRequestedEventArgs>(obs =>
            {
                EventHandler<TextInputMethodClientRequestedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.TextInputMethodClientRequested += onNext;
                return Disposable.Create(() => _data.TextInputMethodClientRequested -= onNext);
            });
        }
    }


    /// <summary>
    /// Shares PointerEventArgs with PointerExited, so a hover flag can be built as
    /// PointerEntered.Select(_ =&gt; true).Merge(PointerExited.Select(_ =&gt; false)).
    /// </summary>
    public IObservable<PointerEventArgs> PointerEntered
    {
        get
        {
            return Observable.Create<PointerEventArgs>(obs =>
            {
                EventHandler<PointerEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerEntered += onNext;
                return Disposable.Create(() => _data.PointerEntered -= onNext);
            });
        }
    }


    /// <summary>
    /// There is no pairing logic here. If the subscription started while the pointer was already
    /// over the thumb, an exit arrives without any earlier enter.
    /// </summary>
    public IObservable<PointerEventArgs> PointerExited
    {
        get
        {
            return Observable.Create<PointerEventArgs>(obs =>
            {
                EventHandler<PointerEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerExited += onNext;
                return Disposable.Create(() => _data.PointerExited -= onNext);
            });
        }
    }


    /// <summary>
    /// Emits for each pointer move routed to the thumb. Call e.GetPosition(element) inside OnNext,
    /// with the thumb's parent for example, to turn the point into that element's coordinates.
    /// </summary>
    public IObservable<PointerEventArgs> PointerMoved
    {
        get
        {
            return Observable.Create<PointerEventArgs>(obs =>
            {
                EventHandler<PointerEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerMoved += onNext;
                return Disposable.Create(() => _data.PointerMoved -= onNext);
            });
        }
    }


    /// <summary>
    /// Button state is available through e.GetCurrentPoint(element).Properties. Setting Handled in
    /// the subscriber affects whether the press keeps routing.
    /// </summary>
    public IObservable<PointerPressedEventArgs> PointerPressed
    {
        get
        {
            return Observable.Create<PointerPressedEventArgs>(obs =>
            {
                EventHandler<PointerPressedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerPressed += onNext;
                return Disposable.Create(() => _data.PointerPressed -= onNext);
            });
        }
    }


    /// <summary>
    /// Release counterpart of PointerPressed. If the subscription began mid-gesture, a release can
    /// arrive with no matching press on this stream.
    /// </summary>
    public IObservable<PointerReleasedEventArgs> PointerReleased
    {
        get
        {
            return Observable.Create<PointerReleasedEventArgs>(obs =>
            {
                EventHandler<PointerReleasedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerReleased += onNext;
                return Disposable.Create(() => _data.PointerReleased -= onNext);
            });
        }
    }


    /// <summary>
    /// Emits when pointer capture held by the thumb is taken away. This can end a gesture without
    /// any PointerReleased value, so press/release logic should also listen here.
    /// </summary>
    public IObservable<PointerCaptureLostEventArgs> PointerCaptureLost
    {
        get
        {
            return Observable.Create<PointerCaptureLostEventArgs>(obs =>
            {
                EventHandler<PointerCaptureLostEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerCaptureLost += onNext;
                return Disposable.Create(() => _data.PointerCaptureLost -= onNext);
            });
        }
    }


    /// <summary>
    /// e.Delta carries the scroll amount on both axes, so horizontal and vertical wheel input
    /// arrive on this one stream.
    /// </summary>
    public IObservable<PointerWheelEventArgs> PointerWheelChanged
    {
        get
        {
            return Observable.Create<PointerWheelEventArgs>(obs =>
            {
                EventHandler<PointerWheelEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerWheelChanged += onNext;
                return Disposable.Create(() => _data.PointerWheelChanged -= onNext);
            });
        }
    }


    /// <summary>
    /// ContextRequestedEventArgs gives the request position through TryGetPosition, which returns
    /// false when no position is available.
    /// </summary>
    public IObservable<ContextRequestedEventArgs> ContextRequested
    {
        get
        {
            return Observable.Create<ContextRequestedEventArgs>(obs =>
            {
                EventHandler<ContextRequestedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.ContextRequested += onNext;
                return Disposable.Create(() => _data.ContextRequested -= onNext);
            });
        }
    }


    /// <summary>
    /// Carries only a plain RoutedEventArgs, so the signal itself is the whole message.
    /// </summary>
    public IObservable<RoutedEventArgs> ContextCanceled
    {
        get
        {
            return Observable.Create<RoutedEventArgs>(obs =>
            {
                EventHandler<RoutedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.ContextCanceled += onNext;
                return Disposable.Create(() => _data.ContextCanceled -= onNext);
            });
        }
    }


    /// <summary>
    /// Scale and the other pinch values in the args are passed on without smoothing or clamping.
    /// </summary>
    public IObservable<PinchEventArgs> Pinch
    {
        get
        {
            return Observable.Create<PinchEventArgs>(obs =>
            {
                EventHandler<PinchEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.Pinch += onNext;
                return Disposable.Create(() => _data.Pinch -= onNext);
            });
        }
    }


    /// <summary>
    /// Pinch.TakeUntil(PinchEnded) covers a single gesture. Because TakeUntil then completes, a new
    /// subscription is needed for each gesture.
    /// </summary>
    public IObservable<PinchEndedEventArgs> PinchEnded
    {
        get
        {
            return Observable.Create<PinchEndedEventArgs>(obs =>
            {
                EventHandler<PinchEndedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PinchEnded += onNext;
                return Disposable.Create(() => _data.PinchEnded -= onNext);
            });
        }
    }


    /// <summary>
    /// Each pull step arrives as its own value, and the args are untouched by this class.
    /// </summary>
    public IObservable<PullGestureEventArgs> PullGesture
    {
        get
        {
            return Observable.Create<PullGestureEventArgs>(obs =>
            {
                EventHandler<PullGestureEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PullGesture += onNext;
                return Disposable.Create(() => _data.PullGesture -= onNext);
            });
        }
    }


    /// <summary>
    /// No completion is sent on PullGesture, so code that waits for the end of a pull must listen
    /// here.
    /// </summary>
    public IObservable<PullGestureEndedEventArgs> PullGestureEnded
    {
        get
        {
            return Observable.Create<PullGestureEndedEventArgs>(obs =>
            {
                EventHandler<PullGestureEndedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PullGestureEnded += onNext;
                return Disposable.Create(() => _data.PullGestureEnded -= onNext);
            });
        }
    }


    /// <summary>
    /// The scroll delta in the args is forwarded as it is, with no accumulation between values.
    /// </summary>
    public IObservable<ScrollGestureEventArgs> ScrollGesture
    {
        get
        {
            return Observable.Create<ScrollGestureEventArgs>(obs =>
            {
                EventHandler<ScrollGestureEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.ScrollGesture += onNext;
                return Disposable.Create(() => _data.ScrollGesture -= onNext);
            });
        }
    }


    /// <summary>
    /// This class enforces no order among ScrollGesture, ScrollGestureInertiaStarting and
    /// ScrollGestureEnded. Each is an independent stream.
    /// </summary>
    public IObservable<ScrollGestureInertiaStartingEventArgs> ScrollGestureInertiaStarting
    {
        get
        {
            return Observable.Create<ScrollGestureInertiaStartingEventArgs>(obs =>
            {
                EventHandler<ScrollGestureInertiaStartingEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.ScrollGestureInertiaStarting += onNext;
                return Disposable.Create(() => _data.ScrollGestureInertiaStarting -= onNext);
            });
        }
    }


    /// <summary>
    /// The three scroll streams use different args classes, so merging them needs a common type
    /// first, for example Select(e =&gt; (RoutedEventArgs)e).
    /// </summary>
    public IObservable<ScrollGestureEndedEventArgs> ScrollGestureEnded
    {
        get
        {
            return Observable.Create<ScrollGestureEndedEventArgs>(obs =>
            {
                EventHandler<ScrollGestureEndedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.ScrollGestureEnded += onNext;
                return Disposable.Create(() => _data.ScrollGestureEnded -= onNext);
            });
        }
    }


    /// <summary>
    /// Shares PointerDeltaEventArgs with the rotate and swipe touchpad streams, so they can be
    /// merged directly and told apart with e.RoutedEvent.
    /// </summary>
    public IObservable<PointerDeltaEventArgs> PointerTouchPadGestureMagnify
    {
        get
        {
            return Observable.Create<PointerDeltaEventArgs>(obs =>
            {
                EventHandler<PointerDeltaEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerTouchPadGestureMagnify += onNext;
                return Disposable.Create(() => _data.PointerTouchPadGestureMagnify -= onNext);
            });
        }
    }


    /// <summary>
    /// Delta is forwarded without any unit conversion, so any interpretation of the rotation amount
    /// is left to the subscriber.
    /// </summary>
    public IObservable<PointerDeltaEventArgs> PointerTouchPadGestureRotate
    {
        get
        {
            return Observable.Create<PointerDeltaEventArgs>(obs =>
            {
                EventHandler<PointerDeltaEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerTouchPadGestureRotate += onNext;
                return Disposable.Create(() => _data.PointerTouchPadGestureRotate -= onNext);
            });
        }
    }


    /// <summary>
    /// Each swipe arrives as a SwipeGestureEventArgs value, passed on unchanged.
    /// </summary>
    public IObservable<SwipeGestureEventArgs> SwipeGesture
    {
        get
        {
            return Observable.Create<SwipeGestureEventArgs>(obs =>
            {
                EventHandler<SwipeGestureEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.SwipeGesture += onNext;
                return Disposable.Create(() => _data.SwipeGesture -= onNext);
            });
        }
    }


    /// <summary>
    /// The end of a swipe arrives on this separate stream, never as OnCompleted on SwipeGesture.
    /// </summary>
    public IObservable<SwipeGestureEndedEventArgs> SwipeGestureEnded
    {
        get
        {
            return Observable.Create<SwipeGestureEndedEventArgs>(obs =>
            {
                EventHandler<SwipeGestureEndedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.SwipeGestureEnded += onNext;
                return Disposable.Create(() => _data.SwipeGestureEnded -= onNext);
            });
        }
    }


    /// <summary>
    /// Kept apart from SwipeGesture, which uses a different args type. A handler that wants both
    /// kinds of swipe must subscribe to both.
    /// </summary>
    public IObservable<PointerDeltaEventArgs> PointerTouchPadGestureSwipe
    {
        get
        {
            return Observable.Create<PointerDeltaEventArgs>(obs =>
            {
                EventHandler<PointerDeltaEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.PointerTouchPadGestureSwipe += onNext;
                return Disposable.Create(() => _data.PointerTouchPadGestureSwipe -= onNext);
            });
        }
    }


    /// <summary>
    /// TappedEventArgs offers GetPosition(element), so the tap point can be read relative to any
    /// element inside OnNext.
    /// </summary>
    public IObservable<TappedEventArgs> Tapped
    {
        get
        {
            return Observable.Create<TappedEventArgs>(obs =>
            {
                EventHandler<TappedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.Tapped += onNext;
                return Disposable.Create(() => _data.Tapped -= onNext);
            });
        }
    }


    /// <summary>
    /// Reuses TappedEventArgs, so Tapped and RightTapped can be merged and distinguished by
    /// e.RoutedEvent.
    /// </summary>
    public IObservable<TappedEventArgs> RightTapped
    {
        get
        {
            return Observable.Create<TappedEventArgs>(obs =>
            {
                EventHandler<TappedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.RightTapped += onNext;
                return Disposable.Create(() => _data.RightTapped -= onNext);
            });
        }
    }


    /// <summary>
    /// One hold gesture can yield several values, so filter on e.HoldingState to react to only its
    /// start, completion or cancellation.
    /// </summary>
    public IObservable<HoldingRoutedEventArgs> Holding
    {
        get
        {
            return Observable.Create<HoldingRoutedEventArgs>(obs =>
            {
                EventHandler<HoldingRoutedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.Holding += onNext;
                return Disposable.Create(() => _data.Holding -= onNext);
            });
        }
    }


    /// <summary>
    /// Independent of Tapped. Nothing here suppresses Tapped values around a double tap, so a
    /// subscriber to both streams sees both.
    /// </summary>
    public IObservable<TappedEventArgs> DoubleTapped
    {
        get
        {
            return Observable.Create<TappedEventArgs>(obs =>
            {
                EventHandler<TappedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.DoubleTapped += onNext;
                return Disposable.Create(() => _data.DoubleTapped -= onNext);
            });
        }
    }


    /// <summary>
    /// Subscribing after the thumb has loaded yields nothing until it loads again, for example
    /// after it is removed and re-added.
    /// </summary>
    public IObservable<RoutedEventArgs> Loaded
    {
        get
        {
            return Observable.Create<RoutedEventArgs>(obs =>
            {
                EventHandler<RoutedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.Loaded += onNext;
                return Disposable.Create(() => _data.Loaded -= onNext);
            });
        }
    }


    /// <summary>
    /// A natural end signal: source.TakeUntil(Unloaded) releases handlers when the thumb leaves,
    /// since this class itself never disposes anything.
    /// </summary>
    public IObservable<RoutedEventArgs> Unloaded
    {
        get
        {
            return Observable.Create<RoutedEventArgs>(obs =>
            {
                EventHandler<RoutedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.Unloaded += onNext;
                return Disposable.Create(() => _data.Unloaded -= onNext);
            });
        }
    }


    /// <summary>
    /// SizeChangedEventArgs has PreviousSize and NewSize. For example, 40x40 to 60x40 gives
    /// WidthChanged true and HeightChanged false.
    /// </summary>
    public IObservable<SizeChangedEventArgs> SizeChanged
    {
        get
        {
            return Observable.Create<SizeChangedEventArgs>(obs =>
            {
                EventHandler<SizeChangedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.SizeChanged += onNext;
                return Disposable.Create(() => _data.SizeChanged -= onNext);
            });
        }
    }


    /// <summary>
    /// e.NameScope is used to find template parts with Find. Subscribe before the template is
    /// applied, or the value is missed.
    /// </summary>
    public IObservable<TemplateAppliedEventArgs> TemplateApplied
    {
        get
        {
            return Observable.Create<TemplateAppliedEventArgs>(obs =>
            {
                EventHandler<TemplateAppliedEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.TemplateApplied += onNext;
                return Disposable.Create(() => _data.TemplateApplied -= onNext);
            });
        }
    }


    /// <summary>
    /// Starts a drag. A common chain is DragStarted.SelectMany(_ =&gt;
    /// DragDelta.TakeUntil(DragCompleted)), which gives one inner sequence per drag.
    /// </summary>
    public IObservable<VectorEventArgs> DragStarted
    {
        get
        {
            return Observable.Create<VectorEventArgs>(obs =>
            {
                EventHandler<VectorEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.DragStarted += onNext;
                return Disposable.Create(() => _data.DragStarted -= onNext);
            });
        }
    }


    /// <summary>
    /// Each step's VectorEventArgs is forwarded without accumulation. Whether to sum e.Vector
    /// across values depends on how the thumb computes each one.
    /// </summary>
    public IObservable<VectorEventArgs> DragDelta
    {
        get
        {
            return Observable.Create<VectorEventArgs>(obs =>
            {
                EventHandler<VectorEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.DragDelta += onNext;
                return Disposable.Create(() => _data.DragDelta -= onNext);
            });
        }
    }


    /// <summary>
    /// The only signal that a drag ended, since no stream completes. In the SelectMany chain above,
    /// it closes that drag's inner sequence.
    /// </summary>
    public IObservable<VectorEventArgs> DragCompleted
    {
        get
        {
            return Observable.Create<VectorEventArgs>(obs =>
            {
                EventHandler<VectorEventArgs> onNext = (sender, e) =>
                {
                    obs.OnNext(e);
                };
                _data.DragCompleted += onNext;
                return Disposable.Create(() => _data.DragCompleted -= onNext);
            });
        }
    }



}
