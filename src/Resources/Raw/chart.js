// The chart page: candles from window.__BOOT, live ticks through pushTick, indicators and
// drawings from their own scripts.
(function () {
  var boot = window.__BOOT || {};
  var LC = window.LightweightCharts;
  var digits = boot.digits || 5;

  var chart = LC.createChart(document.getElementById('chart'), {
    autoSize: true,
    layout: { background: { color: '#070C17' }, textColor: '#C9D3E3' },
    grid: { vertLines: { color: '#141C2C' }, horzLines: { color: '#141C2C' } },
    timeScale: { timeVisible: true, secondsVisible: false },
  });
  var candles = chart.addSeries(LC.CandlestickSeries, {
    upColor: '#26D0A5', downColor: '#FF5D6C', wickUpColor: '#26D0A5', wickDownColor: '#FF5D6C',
    borderVisible: false,
    priceFormat: { type: 'price', precision: digits, minMove: Math.pow(10, -digits) },
  });

  // Bars arrive as [{time (unix s), open, high, low, close}], oldest first.
  var bars = (boot.bars || []).map(function (b) {
    return { time: b.time, open: b.open, high: b.high, low: b.low, close: b.close };
  });
  candles.setData(bars);
  document.getElementById('title').textContent = (boot.symbol || '') + ' · ' + (boot.tf || '');

  Indicators.init(chart, bars, boot.indicators || []);
  Drawings.init(chart, candles, boot.drawings || []);

  // One live price: it moves the last bar, or opens a new one when the tick starts a new period.
  window.pushTick = function (bid, unix, barSeconds, tickDigits) {
    var start = unix - (unix % barSeconds);
    var last = bars[bars.length - 1];
    if (last && start < last.time) return;
    if (last && start === last.time) {
      last.high = Math.max(last.high, bid);
      last.low = Math.min(last.low, bid);
      last.close = bid;
    } else {
      last = { time: start, open: bid, high: bid, low: bid, close: bid };
      bars.push(last);
    }
    candles.update(Object.assign({}, last));
    Indicators.refresh();
  };
})();
