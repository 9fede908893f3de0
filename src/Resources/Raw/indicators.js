// Line indicators over the candles: simple and exponential moving averages, Bollinger bands.
// Ids: "sma20", "ema50", "bb20". Indicators.set(ids) shows exactly those.
window.Indicators = (function () {
  var chart, bars, lines = {};
  var colors = { sma20: '#F5B94A', ema50: '#20F0FF', bb20: '#8F9DB2' };

  function sma(n, i) {
    var sum = 0;
    for (var k = i - n + 1; k <= i; k++) sum += bars[k].close;
    return sum / n;
  }

  function smaSeries(n) {
    var out = [];
    for (var i = n - 1; i < bars.length; i++) out.push({ time: bars[i].time, value: sma(n, i) });
    return out;
  }

  function emaSeries(n) {
    var out = [], k = 2 / (n + 1), e = null;
    for (var i = 0; i < bars.length; i++) {
      e = e === null ? bars[i].close : bars[i].close * k + e * (1 - k);
      if (i >= n - 1) out.push({ time: bars[i].time, value: e });
    }
    return out;
  }

  // Middle = SMA(n); upper/lower = middle ± 2 standard deviations.
  function bands(n) {
    var up = [], low = [];
    for (var i = n - 1; i < bars.length; i++) {
      var m = sma(n, i), v = 0;
      for (var k = i - n + 1; k <= i; k++) v += Math.pow(bars[k].close - m, 2);
      var sd = Math.sqrt(v / n);
      up.push({ time: bars[i].time, value: m + 2 * sd });
      low.push({ time: bars[i].time, value: m - 2 * sd });
    }
    return [up, low];
  }

  function data(id) {
    if (id === 'sma20') return [smaSeries(20)];
    if (id === 'ema50') return [emaSeries(50)];
    if (id === 'bb20') return bands(20);
    return [];
  }

  function show(id) {
    var sets = data(id);
    lines[id] = sets.map(function (d) {
      var s = chart.addSeries(LightweightCharts.LineSeries, {
        color: colors[id], lineWidth: 1, priceLineVisible: false, lastValueVisible: false,
      });
      s.setData(d);
      return s;
    });
  }

  function hide(id) {
    (lines[id] || []).forEach(function (s) { chart.removeSeries(s); });
    delete lines[id];
  }

  return {
    init: function (c, b, ids) { chart = c; bars = b; this.set(ids); },
    set: function (ids) {
      Object.keys(lines).forEach(function (id) { if (ids.indexOf(id) < 0) hide(id); });
      ids.forEach(function (id) { if (!lines[id]) show(id); });
    },
    refresh: function () {
      Object.keys(lines).forEach(function (id) {
        var sets = data(id);
        lines[id].forEach(function (s, i) { s.setData(sets[i]); });
      });
    },
  };
})();
